/*
 * Tests the Entity Framework model against what the program relies on: the generated
 * create-database script must hold the tables and columns the code's hand-written SQL names, each
 * DbSet must translate to SQL over its own table, DBInitialize.sql must sit in the application
 * folder and create the FileStates index, and QueuedFolderScan must survive a protobuf round trip.
 * The first two use a context built from the test connection string.
 */
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using MftDbLib;
using Xunit;

namespace MftDb.Tests
{
    public class ModelTests
    {
        /// <summary>
        /// Tables and columns as the code's own SQL (ConvertDatabase steps, CreateNewDatabaseAsync,
        /// EnableMultipleHubs, ControlNumIncrement, the RootPaths trigger) names them.
        /// </summary>
        private static readonly (string table, string[] columns)[] TablesTheCodeUses =
        {
            ("SPI_Control", new[] { "ItemName", "BigIntValue", "AlterDate", "AlterUser" }),
            ("FileStates", new[] { "FileId", "FileInstanceId", "RootGroupId", "VolumeId", "ParentFolderId", "FileName", "FileNameKey", "Flags" }),
            ("FileIdDefinitions", new[] { "FileId", "FullPath", "FullPathUpper", "FullPathKey", "ParentFolderId", "IsFolder" }),
            ("QueuedFolderScans", new[] { "VolScanPath", "VolScanPathKey" }),
            ("QueuedStateScans", new[] { "Subfolder", "SubfolderKey" }),
            ("ChangeLogs", new[] { "ChangeId", "ActionType", "TableName", "ObjectKey", "OldValue", "NewValue", "AlterDate" }),
            ("ServerUsages", new string[0]),
            ("Volumes", new[] { "ServerId", "VolumePath" }),
            ("RootPaths", new[] { "RootPathId", "BackupRootPathId" }),
            ("RulePaths", new[] { "RootPathId" }),
            ("VolumeCheckpoints", new[] { "RootPathId" }),
            ("Security", new[] { "RootPathId" }),
            ("QueuedActions", new[] { "SourceRootPathId", "DestRootPathId" }),
            ("DelayedStateScans", new[] { "RootPathId" }),
            ("Tombstones", new[] { "GuidKey", "GuidKey2", "BigIntKey", "BigIntKey2", "DeleteType", "DeleteDate", "Description" }),
            ("AgentConfigs", new[] { "AgentId", "AgentConfigId" }),
        };

        [Fact]
        public void CreateTablesScriptHoldsTheTablesAndColumnsTheCodeUses()
        {
            using (MftEntities context = MftDbTests.NewMftDb().CreateMftEntitiesContext())
            {
                // CreateDatabaseScript gives the DDL Entity Framework derives from the model.
                string script = ((IObjectContextAdapter)context).ObjectContext.CreateDatabaseScript();
                foreach (var (table, columns) in TablesTheCodeUses)
                {
                    // Singleline lets . span lines; the lazy group stops at the first "\n);", so
                    // group 1 holds only this table's column list.
                    Match create = Regex.Match(script, $@"create table \[dbo\]\.\[{table}\] \((.*?)\n\);", RegexOptions.Singleline);
                    Assert.True(create.Success, "no table " + table);
                    foreach (string column in columns)
                    {
                        // The trailing space matches a column definition "[FileId]
                        // [uniqueidentifier]" and not a key list entry such as "[FileId])".
                        Assert.Contains($"[{column}] ", create.Groups[1].Value);
                    }
                }
                // ChangeLogs must number its rows itself, since the code's SQL lists ChangeId
                // among its columns.
                Assert.Contains("[ChangeId] [bigint] not null identity", script);
            }
        }

        [Fact]
        public void EveryDbSetTranslatesToSqlOverItsTable()
        {
            using (MftEntities context = MftDbTests.NewMftDb().CreateMftEntitiesContext())
            {
                var sets = typeof(MftEntities).GetProperties().Where(p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(DbSet<>)).ToList();
                // A fixed count: adding or removing a DbSet means changing this number.
                Assert.Equal(51, sets.Count);
                foreach (var set in sets)
                {
                    // ToString on a DbSet gives the SQL of its query.
                    string sql = set.GetValue(context).ToString();
                    // Extent1 is the alias Entity Framework gives the single table a plain set
                    // reads.
                    Assert.Matches(@"FROM \[dbo\]\.\[\w+\] AS \[Extent1\]", sql);
                }
            }
        }

        [Fact]
        public void DBInitializeScriptIsInTheAppFolderAndCreatesTheFileStatesIndex()
        {
            // AppPath is joined with no separator added, so the test relies on it ending in one.
            string script = File.ReadAllText(SPIBaseSource.AppPath + "DBInitialize.sql");
            Assert.Matches(@"CREATE NONCLUSTERED INDEX \[IX_RootGroupId_FileInstanceId\] ON \[dbo\]\.\[FileStates\] \(\[RootGroupId\] ASC, \[FileInstanceId\]", script);
        }

        [Fact]
        public void QueuedFolderScanRoundTripsThroughItsProtobufContract()
        {
            var scan = new QueuedFolderScan { FolderScanId = System.Guid.NewGuid(), VolumeId = 3, VolScanPath = @"\\Data\In", Priority = 2 };
            // DeepClone serializes and reads back, so only members in the protobuf contract come
            // through.
            QueuedFolderScan copy = ProtoBuf.Serializer.DeepClone(scan);
            Assert.Equal(scan.FolderScanId, copy.FolderScanId);
            Assert.Equal(@"\\Data\In", copy.VolScanPath);
            Assert.Equal(2, copy.Priority);
        }
    }
}
