using System;
using System.Data;
using System.Data.Entity.Infrastructure;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using LandaRia;
using MftDbLib;
using SPIComConfigLib;

/// <summary>
/// A host program's part: it makes the SPIBase and the MftDb, keeps the database configuration,
/// reads the entity model, and shares work under the FIFO lock. No SQL Server is needed.
/// </summary>
internal static class Program
{
    private static void Main()
    {
        SPIBase spi = new SPIBase("MftDbExample") { SharedDataFolderForProductVersion = Path.Combine(SPIBaseSource.AppPath, "data") };
        MftDb db = new MftDb(spi, new SPIComConfig(), null, "Data Source=.;Initial Catalog=MftHub;Integrated Security=True");

        // Two databases, saved as the open-database dialog fills its rows.
        MftDBConfig config = new MftDBConfig();
        foreach (var (instance, database, daysAgo) in new[] { ("SQL1", "MftHub", 2), ("SQL2", "MftArchive", 1) })
        {
            MftDBConfig.DBConfigRow row = config.DBConfig.NewDBConfigRow();
            row.DBConfigId = Guid.NewGuid();
            row.SQLInstanceName = instance;
            row.DatabaseName = database;
            row.FailoverPartner = "";
            row.HubId = 0;
            row.HubName = Environment.MachineName;
            row.Flags = 0;
            row.SqlOnlyForHub = true;
            row.LastAccess = DateTime.UtcNow.AddDays(-daysAgo);
            row.Register1 = "";
            row.Register2 = "";
            row.CertFindType = (int)X509FindType.FindBySubjectDistinguishedName;
            row.CertMatchValue = "CN=SPIMFT-" + Environment.MachineName;
            config.DBConfig.AddDBConfigRow(row);
        }
        spi.SharedDataFolderForProductVersionCreate();
        config.WriteXml(db.MftDBConfigPath, XmlWriteMode.IgnoreSchema);

        Console.WriteLine("Recently opened databases:");
        foreach (DbMRUItem item in db.DbMRUList)
        {
            Console.WriteLine($"  {item.Ordinal}. {item}");
        }
        db.RemoveDbMRU(db.DbMRUList.Last());
        Console.WriteLine("After removing the oldest: " + string.Join("; ", db.DbMRUList));

        using (MftEntities context = db.CreateMftEntitiesContext())
        {
            string script = ((IObjectContextAdapter)context).ObjectContext.CreateDatabaseScript();
            Console.WriteLine("Create-tables script, first lines:");
            foreach (string line in script.Split('\n').Take(8))
            {
                Console.WriteLine("  " + line.TrimEnd());
            }
        }

        // The second thread asks for the write lock while the first holds it, and gets it after.
        MELRADEXFifoLock fifo = new MELRADEXFifoLock("example");
        fifo.EnterWriteLock();
        Thread other = new Thread(() =>
        {
            using (MELRADEXFifoLockWait.CreateWriteLock(fifo))
            {
                Console.WriteLine("2. second thread has the write lock");
            }
        });
        other.Start();
        Console.WriteLine("1. main thread releases the write lock");
        fifo.ExitWriteLock();
        other.Join();
    }
}
