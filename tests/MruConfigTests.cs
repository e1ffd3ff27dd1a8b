/*
 * Tests the MRU list of databases kept in MFTDbConfig.xml. The constructor points a fresh SPIBase
 * at a unique temp folder and clears the static MftDBConfig DataSet; a test then writes the file
 * with WriteConfig and reads it through DbMRUList, RemoveDbMRU or MftDBDataSet. Dispose deletes
 * the folder with the file and any backup.
 */
using System;
using System.IO;
using System.Linq;
using LandaRia;
using MftDbLib;
using Xunit;

namespace MftDb.Tests
{
    /// <summary>
    /// The database configuration file (MFTDbConfig.xml) in SPIBase's shared data folder, read
    /// into DbMRUList and pruned by RemoveDbMRU.
    /// </summary>
    public class MruConfigTests : IDisposable
    {
        /// <summary>
        /// A new GUID per test keeps test runs from sharing a config file.
        /// </summary>
        private readonly string m_Folder = Path.Combine(Path.GetTempPath(), "MftDbTests-" + Guid.NewGuid());
        private readonly string m_ConfigPath;
        private readonly MftDbLib.MftDb m_MftDb;

        public MruConfigTests()
        {
            // The config file is looked for in this folder, so the tests never touch the real one.
            SPIBase spi = new SPIBase("MftDbTests") { SharedDataFolderForProductVersion = m_Folder };
            m_MftDb = MftDbTests.NewMftDb(spi: spi);
            // The configuration DataSet is static: each test reads its own file anew.
            MftDbLib.MftDb.MftDBDataSet = null;
            m_ConfigPath = Path.Combine(m_Folder, "MFTDbConfig.xml");
            // Created here because WriteConfig writes into it without creating it.
            Directory.CreateDirectory(m_Folder);
        }

        public void Dispose()
        {
            Directory.Delete(m_Folder, true);
        }

        private void WriteConfig(params string[] rows)
        {
            // A MftDBConfig root holding one DBConfig element per row, the shape
            // MftDBConfig.ReadXml reads at 675.
            File.WriteAllText(m_ConfigPath, "<MftDBConfig>" + string.Concat(rows.Select(r => "<DBConfig>" + r + "</DBConfig>")) + "</MftDBConfig>");
        }

        /// <summary>
        /// A DBConfig row as the open-database dialog saves it; an older file lacks the hub
        /// columns.
        /// </summary>
        private static string Row(string instance, string database, string lastAccess, bool older = false)
        {
            // Each row gets its own DBConfigId; LastAccess is an ISO time in UTC.
            return $"<DBConfigId>{Guid.NewGuid()}</DBConfigId><DatabaseName>{database}</DatabaseName><SQLInstanceName>{instance}</SQLInstanceName><LastAccess>{lastAccess}</LastAccess>"
                + (older ? "" : "<HubId>3</HubId><HubName>HUB3</HubName><SqlOnlyForHub>false</SqlOnlyForHub><Flags>1</Flags>");
        }

        [Fact]
        public void DbMRUListIsNewestFirstWithOrdinals()
        {
            // Written out of order (January, March, February) so the test shows the list is sorted
            // by LastAccess, newest first.
            WriteConfig(Row("SQL1", "Older", "2026-01-01T00:00:00Z"), Row("SQL2", "Newest", "2026-03-01T00:00:00Z"), Row("SQL1", "Middle", "2026-02-01T00:00:00Z"));

            var list = m_MftDb.DbMRUList;

            Assert.Equal(new[] { "Newest", "Middle", "Older" }, list.Select(m => m.DatabaseName));
            // Ordinals count from 1 in list order.
            Assert.Equal(new[] { 1, 2, 3 }, list.Select(m => m.Ordinal));
            Assert.Equal(new[] { "SQL2", "SQL1", "SQL1" }, list.Select(m => m.SQLInstanceName));
            Assert.All(list, m => Assert.Equal((short)3, m.HubId));
        }

        [Fact]
        public void RemoveDbMRUDropsTheMatchingEntryAndKeepsTheOldFile()
        {
            WriteConfig(Row("SQL1", "Keep", "2026-01-01T00:00:00Z"), Row("SQL2", "Drop", "2026-03-01T00:00:00Z"));
            // Kept to show that RemoveDbMRU saves the file as it was to .bak before writing the
            // new one.
            string before = File.ReadAllText(m_ConfigPath);
            DbMRUItem drop = m_MftDb.DbMRUList.First(m => m.DatabaseName == "Drop");

            // The row is matched on instance and database without case.
            drop.SQLInstanceName = "sql2";
            drop.DatabaseName = "DROP";
            m_MftDb.RemoveDbMRU(drop);

            MftDBConfig saved = new MftDBConfig();
            saved.ReadXml(m_ConfigPath);
            Assert.Equal(new[] { "Keep" }, saved.DBConfig.Select(r => r.DatabaseName));
            Assert.Equal(before, File.ReadAllText(m_ConfigPath + ".bak"));
            // A new read of DbMRUList shows the removal as well.
            Assert.Equal(new[] { "Keep" }, m_MftDb.DbMRUList.Select(m => m.DatabaseName));
        }

        [Fact]
        public void RemoveDbMRUWithoutRowLeavesTheFile()
        {
            WriteConfig(Row("SQL1", "Keep", "2026-01-01T00:00:00Z"));
            string before = File.ReadAllText(m_ConfigPath);

            // No row matches this instance and database, so nothing is written: the file stays as
            // it was and no .bak appears.
            m_MftDb.RemoveDbMRU(new DbMRUItem { SQLInstanceName = "SQL1", DatabaseName = "Other" });

            Assert.Equal(before, File.ReadAllText(m_ConfigPath));
            Assert.False(File.Exists(m_ConfigPath + ".bak"));
            Assert.Single(m_MftDb.DbMRUList);
        }

        [Fact]
        public void OlderFileWithoutHubColumnsLoadsWithDefaults()
        {
            WriteConfig(Row("SQL1", "Old", "2026-01-01T00:00:00Z", older: true));

            DbMRUItem item = m_MftDb.DbMRUList.Single();

            // Rows without hub columns read as SQL only for the hub, with HubName "" and HubId 0.
            Assert.True(item.SqlOnlyForHub);
            Assert.Equal("", item.HubName);
            Assert.Equal((short)0, item.HubId);
            // MftDBDataSet is filled by the DbMRUList read above; the missing Flags column reads
            // as 0.
            Assert.Equal(0, MftDbLib.MftDb.MftDBDataSet.DBConfig.Single().Flags);
        }
    }
}
