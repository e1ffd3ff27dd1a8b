/*
 * Manages the configuration for this database: where its XML file lives and how it is saved, and
 * building the agent configuration dataset from the server tables. It also holds thin wrappers
 * that send entity-context saves and raw SQL to EntityHelper with the caller's stack frame, and
 * the schema conversion steps from version 66 up to 69. BuildDBConfigDataset fills a fresh
 * DBAgentConfig in dependency order: database row, service configs, agent configs, then
 * connections. It hands the result to m_clsSPIComConfig, keeping per-server GUIDs in the member
 * dictionary BuildDBConfigDataset_SavedServiceConfigIds so they stay stable across calls. Each
 * ConvertDatabase step runs its SQL through ExecuteSqlCommand, records the new MftDBVersion
 * control value and reports success as a bool instead of throwing.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using LandaRia;
using SPIComConfigLib;
using SPIEntityHelperLib;
using static SPIBaseSource;


namespace MftDbLib
{
    public partial class MftDb
    {
        /// <summary>
        /// Lazily caches cSPI.SharedDataFolderForProductVersion on first read, so later changes to
        /// that value are not seen by this instance.
        /// </summary>
        string MftDBConfigFolder
        {
            get
            {
                if (_MftDBConfigFolder == null)
                    _MftDBConfigFolder = cSPI.SharedDataFolderForProductVersion;
                return _MftDBConfigFolder;
            }
        }
        /// <summary>
        /// The folder is joined directly to the file name with no separator added, so the folder
        /// string must already end with one. The API program id gets its own file name, so it never
        /// overwrites the other program's config.
        /// </summary>
        public string MftDBConfigPath
        {
            get
            {
                string ConfigFileName = "MFTDbConfig.xml";
                if (cSPI.SPIProgramId == SPIBase.SPIProgramIds.gmSPIMFTDbAPI)
                    ConfigFileName = "MFTDbAPIConfig.xml";
                return MftDBConfigFolder + ConfigFileName;
            }
        }

        /// <summary>
        /// Writes MftDBDataSet to MftDBConfigPath as data-only XML, keeping the previous file as a
        /// single ".bak" copy. Any failure is attached to the SPI error trace and rethrown, and the
        /// finally block always pairs SPIExit with SPIEnter.
        /// </summary>
        internal void SaveMFTDbConfig()
        {
            int iStartIndex = 0;
            try
            {
                // iStartIndex stays 0 if SPIEnter itself throws, and that value is what the
                // finally block passes to SPIExit.
                iStartIndex = cSPI.SPIEnter(ModuleName + ".SaveMFTDbConfig", SPIBase.EnterExitTraceLevels.MethodDetail);

                // The target folder must exist before WriteXml, which does not create missing
                // directories.
                cSPI.SharedDataFolderForProductVersionCreate();
                string oldPath = MftDBConfigPath;
                if (File.Exists(oldPath))
                {
                    // File.Move fails when the destination already exists, so the old backup is
                    // removed first, leaving only one generation of backup.
                    if (File.Exists(oldPath + ".bak"))
                    {
                        File.Delete(oldPath + ".bak");
                    }
                    File.Move(oldPath, oldPath + ".bak");
                }
                // AcceptChanges commits every pending row edit before writing. ForceAllUTCTimes is
                // then applied to the dataset so written date values are in UTC.
                MftDBDataSet.AcceptChanges();
                SPIDBLib.SPIAdoNet.ForceAllUTCTimes(MftDBDataSet);

                // IgnoreSchema writes only the rows, so whatever reads the file back must already
                // know the dataset's schema.
                MftDBDataSet.WriteXml(oldPath, XmlWriteMode.IgnoreSchema);
            }
            catch (Exception eX)
            {
                SPIBaseSource.SPI_AssertErrAttach(eX);
                throw;
            }
            finally
            {
                cSPI.SPIExit(iStartIndex);
            }
        }
        /// <summary>
        /// Builds a new DBAgentConfig from the Servers, AgentConfigs and AgentConnections tables
        /// for the current program id. ForClient merges it into the existing configuration through
        /// UpdateConfiguration, while otherwise the dataset replaces it wholesale. SourceAgentId is
        /// not read in this method. Exceptions are attached to the trace and rethrown.
        /// </summary>
        public void BuildDBConfigDataset(bool ForClient, int SourceAgentId)
        {
            int iStartIndex = 0;
            try
            {
                iStartIndex = cSPI.SPIEnter(ModuleName + ".BuildDBConfigDataset", SPIBase.EnterExitTraceLevels.MethodDetail);

                // Only a DbId of 0 builds the dataset; any other value logs and returns without
                // touching the configuration.
                if (DbId != 0)
                {   // Messages for this are already handled upstream
                    if (cSPI.cSPILog.LogIsActive)
                        cSPI.cSPILog.InsertMsg("Ignoring request for ", true, true);
                    return;
                }
                DBAgentConfig clsConfig = new DBAgentConfig();
                // The control value defaults to the empty GUID's string, so a database without a
                // stored DatabaseGUID parses to Guid.Empty and gets a new one below.
                Guid DBGUID = new Guid(ControlValueGet("DatabaseGUID", Guid.Empty.ToString()));
                if (DBGUID == Guid.Empty)
                {
                    // The new GUID is saved in "B" format (with braces), so later calls parse the
                    // same value and the database keeps one identity.
                    DBGUID = Guid.NewGuid();
                    // Build Dataset should save Dataset or ControlValue 
                    ControlValueSet("DatabaseGUID", DBGUID.ToString("B"));
                }
                using (MFTEntitiesWrapper ew = CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                {
                    var EntitiesContext = ew.MFTEntities;
                    // The description is "<database> on <data source>" taken from the live
                    // connection.
                    string DBDescription = $"{EntitiesContext.Database.Connection.Database} on {EntitiesContext.Database.Connection.DataSource}";

                    // The dataset is newly created in this call, so this lookup decides whether
                    // the database row needs to be added before any service config refers to its
                    // DBGUID.
                    DBAgentConfig.SourceDatabasesRow dbItem = clsConfig.SourceDatabases.FindByDBGUID(DBGUID);
                    if (dbItem == null)
                    {
                        dbItem = clsConfig.SourceDatabases.NewSourceDatabasesRow();
                        dbItem.AlterDate = DateTime.UtcNow;
                        dbItem.DBDateZero = SPIBase.DBDateZero;
                        dbItem.DBGUID = DBGUID;
                        dbItem.Description = DBDescription;
                        dbItem.Flags = 0;
                        dbItem.SchemaVersion = m_clsSPIComConfig.DBSchemaVersion;
                        clsConfig.SourceDatabases.AddSourceDatabasesRow(dbItem);
                    }

                    // Servers for this program only, in ServerId order, which sets the order of
                    // the service config rows added below.
                    List<Server> Servers = EntityHelper.ExecuteLinqQuery(() =>
                    {
                        return (from s in EntitiesContext.Servers
                                where s.ProgramId == (int)cSPI.SPIProgramId
                                orderby s.ServerId
                                select s).ToList();
                    }, "ServerItems");

                    // For clients, servers used as routing agents by any AgentConnection are also
                    // included, so the client can configure its connection through them.
                    if (ForClient)
                    {
                        // Service does not read connection to server table, only uses it for config services
                        var RoutingServers = EntityHelper.ExecuteLinqQuery(() =>
                        {
                            // The join returns one Server per connection, so the same routing
                            // server can appear several times.
                            return (from cn in EntitiesContext.AgentConnections
                                    join s in EntitiesContext.Servers
                                    on cn.RoutingAgentId equals s.ServerId
                                    where s.ProgramId == (int)cSPI.SPIProgramId
                                    select s).ToList();
                        }, "RoutingServers");

                        foreach (Server RoutingServer in RoutingServers)
                        {   // Add if we don't already have a server matching this routing server, for server to config its connection
                            // The select yields nothing when no match exists, so FirstOrDefault
                            // returns false and the server is added. Because Servers grows as
                            // items are added, duplicates are skipped. For example, Servers {1,2}
                            // and routing results [3,3,2] add server 3 once.
                            if ((from s in Servers
                                 where s.ServerId == RoutingServer.ServerId
                                 select true)
                               .FirstOrDefault() == false)
                            {
                                Servers.Add(RoutingServer);
                            }
                        }
                    }
                    // ServiceConfigs dependent on Servers 
                    foreach (Server ServerItem in Servers)
                    {
                        // Reusing the GUID already stored for a ServerId keeps ServiceConfigId
                        // stable between calls on this instance. Only unseen servers get a fresh
                        // GUID.
                        Guid ServiceConfigGUID;
                        if (!BuildDBConfigDataset_SavedServiceConfigIds.TryGetValue(ServerItem.ServerId, out ServiceConfigGUID))
                        {
                            ServiceConfigGUID = Guid.NewGuid();
                            BuildDBConfigDataset_SavedServiceConfigIds.Add(ServerItem.ServerId, ServiceConfigGUID);
                        }
                        var newItem = clsConfig.ServiceConfigs.NewServiceConfigsRow();
                        newItem.AgentOptions = ServerItem.AgentOptions;
                        newItem.AlterDate = DateTime.UtcNow;
                        newItem.AlterUser = "system";
                        newItem.CertFindType = ServerItem.CertFindType;
                        newItem.CertMatchValue = ServerItem.CertMatchValue;
                        newItem.ComputerName = ServerItem.ServerName;
                        newItem.DBGUID = DBGUID;
                        newItem.DestLimitBytesPerMS = ServerItem.DestLimitBytesPerMS;
                        newItem.Flags = ServerItem.ServiceConfigFlags;
                        // Scales the fraction to a whole percentage, so 0.75 becomes 75. Convert
                        // rounds the value and throws OverflowException if the result is outside
                        // the Int16 range.
                        newItem.MaxDiskBusy = Convert.ToInt16(ServerItem.MaxDiskBusy * 100);
                        newItem.MaxFileCopies = Int16.MaxValue;
                        newItem.SendIPAddress = ServerItem.SendIPAddress;
                        // ServerId is always written as 0 and SID as empty. The link to the server
                        // is carried by ServiceConfigId instead.
                        newItem.ServerId = 0;
                        newItem.ServiceConfigId = ServiceConfigGUID;
                        newItem.SID = "";
                        newItem.SystemLimitBytesPerMS = ServerItem.SystemLimitBytesPerMS;
                        newItem.SystemLimitPercentOfNet = ServerItem.SystemLimitPercentOfNet;
                        newItem.TracePath = ServerItem.AgentTracePath;
                        newItem.VersionMajor = ServerItem.VersionMajor;
                        newItem.VersionMinor = ServerItem.VersionMinor;
                        clsConfig.ServiceConfigs.AddServiceConfigsRow(newItem);
                    }
                    // AgentConfigs dependent on ServiceConfigs
                    foreach (Server ServerItem in Servers)
                    {
                        // The indexer cannot miss here, because the previous loop stored a GUID
                        // for every server in Servers.
                        Guid ServiceConfigGUID = BuildDBConfigDataset_SavedServiceConfigIds[ServerItem.ServerId];
                        var ConfigItems = EntityHelper.ExecuteLinqQuery(() =>
                        {
                            return (from c in EntitiesContext.AgentConfigs
                                    where c.AgentId == ServerItem.ServerId
                                    select c).ToList();
                        }, "ConfigItems");
                        // Each agent config row copies the listening settings but gets fixed
                        // limits: no byte limit, 100 percent of the network and a timeout of 0.
                        foreach (var ConfigItem in ConfigItems)
                        {
                            var newItem = clsConfig.AgentConfigs.NewAgentConfigsRow();
                            newItem.AgentConfigId = ConfigItem.AgentConfigId;
                            newItem.AccessName = ConfigItem.ListenAccessName;
                            newItem.AlterDate = ConfigItem.AlterDate;
                            newItem.AlterUser = ConfigItem.AlterUser;
                            newItem.BindingType = ConfigItem.BindingType;
                            newItem.EncryptionType = ConfigItem.EncryptionType;
                            newItem.Flags = ConfigItem.Flags;
                            newItem.LimitBytesPerMS = 0;
                            newItem.LimitPercentOfNet = 1.0;
                            newItem.TimeoutSeconds = 0;
                            newItem.PortNumber = ConfigItem.PortNumber;
                            newItem.ServiceConfigId = ServiceConfigGUID;
                            clsConfig.AgentConfigs.AddAgentConfigsRow(newItem);
                        }
                    }
                    // AgentConnections are dependent on AgentConfigs
                    foreach (Server ServerItem in Servers)
                    {
                        // Connections are added only after all service configs exist, since each
                        // row points at source, destination and route service config GUIDs.
                        Guid ServiceConfigGuid = BuildDBConfigDataset_SavedServiceConfigIds[ServerItem.ServerId];
                        var ConnItems = EntityHelper.ExecuteLinqQuery(() =>
                        {
                            return (from c in EntitiesContext.AgentConnections
                                    where c.SourceAgentId == ServerItem.ServerId
                                    select c).ToList();
                        }, "ConnItems");
                        foreach (var cfgItem in ConnItems)
                        {
                            // Both lookups use the indexer, so a connection whose DestAgentId or
                            // RoutingAgentId was never given a GUID throws KeyNotFoundException.
                            // That exception ends the whole build through the outer catch. In
                            // client mode routing servers were added above, but destination
                            // servers were not.
                            Guid DestServiceConfigGuid = BuildDBConfigDataset_SavedServiceConfigIds[cfgItem.DestAgentId];
                            Guid RouteServiceConfigGuid = BuildDBConfigDataset_SavedServiceConfigIds[cfgItem.RoutingAgentId];
                            var newItem = clsConfig.AgentConnections.NewAgentConnectionsRow();
                            // Relationship to Server ignored for DB published server config
                            newItem.AccessName = cfgItem.AccessName;
                            newItem.AlterDate = cfgItem.AlterDate;
                            newItem.BestBytesPerMS = cfgItem.BestBytesPerMS;
                            newItem.Compression = cfgItem.Compression;
                            newItem.ConnectionId = cfgItem.ConnectionId;
                            newItem.DestServiceConfigId = DestServiceConfigGuid;
                            newItem.Flags = cfgItem.Flags;
                            newItem.Latency = cfgItem.Latency;
                            newItem.LimitBytesPerMS = (double)cfgItem.LimitBytesPerMS;
                            newItem.LimitPercentOfNet = (double)cfgItem.LimitPercentOfNet;
                            newItem.PerformanceTestDate = cfgItem.PerformanceTestDate;
                            newItem.Priority = cfgItem.Priority;
                            // The route agent config id comes from the connection's AgentConfigId,
                            // pairing it with the routing service config set on the next lines.
                            newItem.RouteAgentConfigId = cfgItem.AgentConfigId;
                            newItem.RouteServiceConfigId = RouteServiceConfigGuid;
                            newItem.SendIPAddress = cfgItem.SendIPAddress;
                            newItem.SourceServiceConfigId = ServiceConfigGuid;
                            newItem.TimeoutSeconds = (int)cfgItem.TimeoutSeconds;
                            clsConfig.AgentConnections.AddAgentConnectionsRow(newItem);
                        }
                    }
                    // Marks every built row as unchanged before the dataset is handed to the
                    // configuration object.
                    clsConfig.AcceptChanges();
                    if (ForClient)
                    {
                        List<string> ErrItems = null;
                        // ErrItems starts null and is passed by ref, but whatever
                        // UpdateConfiguration returns in it is not inspected here.
                        m_clsSPIComConfig.UpdateConfiguration(clsConfig, ref ErrItems);
                    }
                    else
                    {   // Used by server and GUI
                        m_clsSPIComConfig.ReplaceDataset(clsConfig);
                    }
                }
            }
            catch (Exception eX)
            {
                SPIBaseSource.SPI_AssertErrAttach(eX);
                throw;
            }
            finally
            {
                cSPI.SPIExit(iStartIndex);
            }
        }

        /// <summary>
        /// Stack frame depth 2 records the method that called this wrapper rather than the wrapper
        /// itself. The frame goes to EntityHelper together with DBProviderConnectionString.
        /// </summary>
        public Int32 SaveChanges(MftEntities EntitiesContext)
        {
            string CallerStackFrame = SPIBase.StackFrame(true, 2); 
            return SPIEntityHelperLib.EntityHelper.SaveChanges(EntitiesContext, DBProviderConnectionString, CallerStackFrame);
        }
        /// <summary>
        /// Async form of SaveChanges. The caller frame is captured before the first await, while
        /// the calling method is still on the stack.
        /// </summary>
        public async Task<Int32> SaveChangesAsync(MftEntities EntitiesContext)
        {
            string CallerStackFrame = SPIBase.StackFrame(true, 2);
            return await SPIEntityHelperLib.EntityHelper.SaveChangesAsync(EntitiesContext, DBProviderConnectionString, CallerStackFrame);
        }

        /// <summary>
        /// The SQL text and parameters are passed through unchanged to EntityHelper, which runs
        /// them with the caller frame attached for tracing.
        /// </summary>
        public Int32 ExecuteSqlCommand(MftEntities EntitiesContext, string sql, params Object[] parameters)
        { // This label is good for debug trace, but for calling ExecuteSQLCommandAsync, need to know the routine that called that for go to line to work
            string CallerStackFrame = SPIBase.StackFrame(true, 2); 
            return SPIEntityHelperLib.EntityHelper.ExecuteSqlCommand(EntitiesContext, sql, DBProviderConnectionString, CallerStackFrame, parameters);
        }
        public async Task<Int32> ExecuteSqlCommandAsync(MftEntities EntitiesContext, string sql, params Object[] parameters)
        { // The Go to stack frame only works if it can find the caller of this routine, so it is not this routine
            string CallerStackFrame = SPIBase.StackFrame(true, 2);
            return await SPIEntityHelperLib.EntityHelper.ExecuteSqlCommandAsync(EntitiesContext, sql, DBProviderConnectionString, CallerStackFrame, parameters);
        }

        /// <summary>
        /// Sets flag bits on FileStates rows whose FileId is a folder, then records version 67.
        /// Returns false only when an error escapes the inner try, for example in ControlValueSet.
        /// </summary>
        bool ConvertDatabase66to67()
        {
            int iStartIndex = 0;
            bool DbConvertSuccessful = false;
            try
            {
                iStartIndex = cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name, SPIBase.EnterExitTraceLevels.MethodDetail);

                using (MFTEntitiesWrapper ew = CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                {
                    var EntitiesContext = ew.MFTEntities;
                    // Timeout raised to 600 seconds, because these updates scan all of FileStates.
                    EntitiesContext.Database.CommandTimeout = 600;

                    try
                    {
                        // Rows with ArchiveNumber 0 get bit 16 in Attributes. The "& 16 = 0" test
                        // only touches rows that lack it, so rerunning the statement changes
                        // nothing.
                        ExecuteSqlCommand(EntitiesContext, "update fs Set Attributes = Attributes | 16 " +
                            "from FileStates as fs " +
                            "inner join FileIdDefinitions as fd " +
                            "on fs.FileId = fd.FileId " +
                            "where fd.IsFolder = 1 " +
                            "and (fs.Attributes & 16) = 0 " +
                            "and fs.ArchiveNumber = 0 ");
                        // Archived rows (ArchiveNumber not 0) get bit 1024 in Flags instead, with
                        // the same guard against rows that already have it.
                        ExecuteSqlCommand(EntitiesContext, "update fs Set Flags = fs.Flags | 1024 " +
                            "from FileStates as fs " +
                            "inner join FileIdDefinitions as fd " +
                            "on fs.FileId = fd.FileId " +
                            "where fd.IsFolder = 1 " +
                            "and (fs.Flags & 1024) = 0 " +
                            "and fs.ArchiveNumber <> 0 ");
                    }
                    catch (Exception eX)
                    {
                        // A failed update is only logged, so the version is still advanced to 67
                        // even if one or both statements did not run.
                        SPIBaseSource.SPI_AssertErrAttach(eX);
                    }
                }
                ControlValueSet("MftDBVersion", 67);
                DbConvertSuccessful = true;
            }
            catch (Exception eX)
            {
                SPIBaseSource.SPI_AssertErrAttach(eX);
            }
            finally
            {
                cSPI.SPIExit(iStartIndex);
            }
            return DbConvertSuccessful;
        }
        /// <summary>
        /// Replaces the ChangeLogs table and its two old indexes with a new layout, and adds the
        /// ServerUsages table. Unlike the 66 to 67 step there is no inner catch. The first failing
        /// statement skips the rest, leaves MftDBVersion unchanged and makes the method return
        /// false.
        /// </summary>
        bool ConvertDatabase67to68()
        {
            int iStartIndex = 0;
            bool DbConvertSuccessful = false;
            try
            {   // Add ChangeLogs, ServerUsages with defaults
                iStartIndex = cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name, SPIBase.EnterExitTraceLevels.MethodDetail);

                using (MFTEntitiesWrapper ew = CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                {
                    var EntitiesContext = ew.MFTEntities;
                    EntitiesContext.Database.CommandTimeout = 600;

                    // These drops need the old index and table names to exist. On a database
                    // without them the first DROP fails and the conversion stops here.
                    ExecuteSqlCommand(EntitiesContext, "DROP INDEX [IX_ObjectType_AlterDate] ON [dbo].[ChangeLogs] ");
                    ExecuteSqlCommand(EntitiesContext, "DROP INDEX [IX_AlterDate] ON [dbo].[ChangeLogs] ");
                    ExecuteSqlCommand(EntitiesContext, "DROP TABLE [dbo].[ChangeLogs] ");
                    // ChangeId is a plain bigint here, so every insert must supply its own key.
                    // The 68 to 69 step changes this column.
                    ExecuteSqlCommand(EntitiesContext, "CREATE TABLE [dbo].[ChangeLogs]( " +
                        "[ChangeId] [bigint] NOT NULL, " +
                        "[ActionType] [smallint] NOT NULL, " +
                        "[TableName] [nvarchar](255) NOT NULL, " +
                        "[ColumnName] [nvarchar](255) NOT NULL, " +
                        "[ColumnType] [nvarchar](255) NOT NULL, " +
                        "[KeyType] [nvarchar](255) NOT NULL, " +
                        "[ObjectKey] [nvarchar](255) NOT NULL, " +
                        "[OldValue] [nvarchar](max) NOT NULL, " +
                        "[NewValue] [nvarchar](max) NOT NULL, " +
                        "[Flags] [int] NOT NULL, " +
                        "[AlterDate] [date] NOT NULL, " +
                        "[AlterUser] [nvarchar](255) NOT NULL, " +
                     "CONSTRAINT [PK_ChangeLog] PRIMARY KEY CLUSTERED " +
                    "(" +
                        "[ChangeId] ASC" +
                    ") WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY] ) ON [PRIMARY] ");

                    // Two indexes are created, one on AlterDate and one on TableName plus
                    // AlterDate. The next step drops both by these names.
                    ExecuteSqlCommand(EntitiesContext, "CREATE NONCLUSTERED INDEX [IX_AlterDate] ON [dbo].[ChangeLogs] " +
                    "(" +
                        "[AlterDate] ASC" +
                    ")WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, SORT_IN_TEMPDB = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY] ");

                    ExecuteSqlCommand(EntitiesContext, "CREATE NONCLUSTERED INDEX [IX_TableName_AlterDate] ON [dbo].[ChangeLogs] " +
                    "(" +
                        "[TableName] ASC," +
                        "[AlterDate] ASC" +
                    ")WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, SORT_IN_TEMPDB = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY] ");

                    // ServerUsages allows one row per UsageDate and MachineName pair through its
                    // clustered primary key.
                    ExecuteSqlCommand(EntitiesContext, "CREATE TABLE [dbo].[ServerUsages]( " +
 "[UsageDate] [smalldatetime] NOT NULL, " +
 "[MachineName] [nvarchar](255) NOT NULL, " +
 "[ItemsScanned] [bigint] NOT NULL, " +
 "[ItemsAdded] [bigint] NOT NULL, " +
 "[ItemsReplaced] [bigint] NOT NULL, " +
 "[ItemsDeleted] [bigint] NOT NULL, " +
 "[ItemsAltered] [bigint] NOT NULL, " +
 "[NumFolderScans] [bigint] NOT NULL, " +
 "[NumRetries] [bigint] NOT NULL, " +
 "[SourceBytes] [bigint] NOT NULL, " +
 "[DestinitionBytes] [bigint] NOT NULL, " +
 "[BytesTransmitted] [bigint] NOT NULL, " +
 "[JournalItemsRead] [bigint] NOT NULL, " +
 "[Compares] [bigint] NOT NULL, " +
 "[StateScans] [bigint] NOT NULL, " +
 "[Flags] [int] NOT NULL, " +
"CONSTRAINT [PK_ServerUsages] PRIMARY KEY CLUSTERED " +
"(" +
 "[UsageDate] ASC," +
 "[MachineName] ASC" +
 ") WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY] ) ON [PRIMARY] ");

                }
                // Only reached when every statement above succeeded.
                ControlValueSet("MftDBVersion", 68);
                DbConvertSuccessful = true;
            }
            catch (Exception eX)
            {
                SPIBaseSource.SPI_AssertErrAttach(eX);
            }
            finally
            {
                cSPI.SPIExit(iStartIndex);
            }
            return DbConvertSuccessful;
        }
        /// <summary>
        /// Rebuilds ChangeLogs so ChangeId becomes IDENTITY(1,1), letting the database assign keys.
        /// Any change log rows present are lost with the dropped table. Failures are handled as in
        /// the 67 to 68 step: logged, version unchanged, false returned.
        /// </summary>
        bool ConvertDatabase68to69()
        {
            int iStartIndex = 0;
            bool DbConvertSuccessful = false;
            try
            {   // Drop and re-add ChangeLogs
                iStartIndex = cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name, SPIBase.EnterExitTraceLevels.MethodDetail);

                using (MFTEntitiesWrapper ew = CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                {
                    var EntitiesContext = ew.MFTEntities;
                    EntitiesContext.Database.CommandTimeout = 600;

                    // Drops the two indexes created by the 67 to 68 step, so this step expects
                    // that schema to be in place.
                    ExecuteSqlCommand(EntitiesContext, "DROP INDEX [IX_AlterDate] ON [dbo].[ChangeLogs] ");
                    ExecuteSqlCommand(EntitiesContext, "DROP INDEX [IX_TableName_AlterDate] ON [dbo].[ChangeLogs] ");
                    ExecuteSqlCommand(EntitiesContext, "DROP TABLE [dbo].[ChangeLogs] ");
                    ExecuteSqlCommand(EntitiesContext, "CREATE TABLE [dbo].[ChangeLogs]( " +
                        "[ChangeId] [bigint] IDENTITY(1,1) NOT NULL, " +
                        "[ActionType] [smallint] NOT NULL, " +
                        "[TableName] [nvarchar](255) NOT NULL, " +
                        "[ColumnName] [nvarchar](255) NOT NULL, " +
                        "[ColumnType] [nvarchar](255) NOT NULL, " +
                        "[KeyType] [nvarchar](255) NOT NULL, " +
                        "[ObjectKey] [nvarchar](255) NOT NULL, " +
                        "[OldValue] [nvarchar](max) NOT NULL, " +
                        "[NewValue] [nvarchar](max) NOT NULL, " +
                        "[Flags] [int] NOT NULL, " +
                        "[AlterDate] [date] NOT NULL, " +
                        "[AlterUser] [nvarchar](255) NOT NULL, " +
                     "CONSTRAINT [PK_ChangeLog] PRIMARY KEY CLUSTERED " +
                    "(" +
                        "[ChangeId] ASC" +
                    ") WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY] ) ON [PRIMARY] ");

                    // Recreates the same two indexes as the previous step, now on the
                    // identity-keyed table.
                    ExecuteSqlCommand(EntitiesContext, "CREATE NONCLUSTERED INDEX [IX_AlterDate] ON [dbo].[ChangeLogs] " +
                    "(" +
                        "[AlterDate] ASC" +
                    ")WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, SORT_IN_TEMPDB = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY] ");

                    ExecuteSqlCommand(EntitiesContext, "CREATE NONCLUSTERED INDEX [IX_TableName_AlterDate] ON [dbo].[ChangeLogs] " +
                    "(" +
                        "[TableName] ASC," +
                        "[AlterDate] ASC" +
                    ")WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, SORT_IN_TEMPDB = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY] ");

                }
                // Recorded only after the table and both indexes were recreated without error.
                ControlValueSet("MftDBVersion", 69);
                DbConvertSuccessful = true;
            }
            catch (Exception eX)
            {
                SPIBaseSource.SPI_AssertErrAttach(eX);
            }
            finally
            {
                cSPI.SPIExit(iStartIndex);
            }
            return DbConvertSuccessful;
        }
    }
}
