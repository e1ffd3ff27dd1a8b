/*
 * Sets up the MFT database and reads and writes its named control values in the SPI_Controls
 * table. The constructor stores the shared SPI tracing object, a crypto helper, an optional theme
 * and an optional connection string. The typed ControlValueGet overloads read one row by ItemName
 * and fall back to a default, and ControlValueSet inserts or updates that row. Each database
 * method opens its own wrapper at ReadCommitted, brackets its work with SPIEnter/SPIExit, and
 * attaches then rethrows any exception. CreateNewDatabaseAsync points DBProviderConnectionString
 * at the target, creates or checks the database, builds the schema, seeds rows, runs
 * DBInitialize.sql and writes control values, then clears the connection string in its finally
 * block.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using LandaRia;
using SPIWPFLib;
using SPIEntityHelperLib;
using SPIStdEnumLib;
using SPIStdBaseWLib;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace MftDbLib
{
    public partial class MftDb
    {
        /// <summary>
        /// ModuleName prefixes every routine name passed to SPIEnter in this file, for example
        /// "MftDb.ControlValueGet", so trace entries name the class as well as the routine.
        /// </summary>
        private string ModuleName = "MftDb";

        /// <summary>
        /// The mutex is created with initiallyOwned false, so no thread holds it until one waits on
        /// it. Because it is a Mutex, only the thread that acquired it can release it.
        /// </summary>
        private Mutex ControlNumIncrement_LockDB = new Mutex(false);
        /// <summary>
        /// Maps long keys to Guids and starts empty for each MftDb instance.
        /// </summary>
        private Dictionary<long, Guid> BuildDBConfigDataset_SavedServiceConfigIds = new Dictionary<long, Guid>();

        /// <summary>
        /// The provider defaults to the SQL Server client, which matches the SqlConnection and
        /// SqlCommand objects this file opens directly.
        /// </summary>
        private string DBProviderName { get; set; } = "System.Data.SqlClient";
        /// <summary>
        /// The constructor overwrites this only when it is given a non-empty connection string;
        /// otherwise it keeps its empty initial value.
        /// </summary>
        private string _DBProviderConnectionString = "";

        /// <summary>
        /// Starts at -1 until a hub id is assigned. Being a short, it holds values up to 32,767.
        /// </summary>
        private short _HubId = -1;

        private string _HubName = "";

        /// <summary>
        /// CreateNewDatabaseAsync resets this to Guid.Empty before it builds a new database.
        /// </summary>
        private Guid _DBGuid = Guid.Empty;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="clsSPI">SPIBaseW from initialization that is used to access subroutines in this class</param>
        /// <param name="DBConnectionString">Database connection string to be used with new database</param>
        public MftDb(LandaRia.SPIBase clsSPI, SPIComConfigLib.SPIComConfig clsSPIComConfig, WPFTheme clsWPFThemes = null, string DBConnectionString = "")
            : base()
        {
            // The shared SPI object is stored before SPIEnter because every trace and error call
            // below goes through SPIBaseSource.cSPI.
            SPIBaseSource.cSPI = clsSPI;

            // Set to 0 before the try so the finally block always has a value to pass to SPIExit,
            // even if SPIEnter itself throws.
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".New", SPIBase.EnterExitTraceLevels.Module);
                SPIBaseSource.cSPI.TraceDLLVersion();

                // The crypto helper is built on the same SPI object as the rest of the class.
                cCrypto = new SPICryptoLib.SPICrypto(SPIBaseSource.cSPI);

                // EntityHelper receives the same SPI object, so the query helpers used by the
                // methods below share its tracing.
                EntityHelper.SetSPICommon(clsSPI);

                g_WPFThemes = clsWPFThemes;
                // When no theme is passed, one is created only in an interactive session. In a
                // non-interactive process such as a service, g_WPFThemes stays null, so any code
                // that uses it must allow for null.
                if (g_WPFThemes == null)
                {
                    if (Environment.UserInteractive)
                    {
                        g_WPFThemes = new WPFTheme(clsSPI);
                    }
                }

                m_clsSPIComConfig = clsSPIComConfig;

                // A null or empty DBConnectionString leaves the existing provider connection
                // string untouched; only a non-empty string replaces it.
                if ((DBConnectionString ?? "").Length > 0)
                {
                    this._DBProviderConnectionString = DBConnectionString;
                }
            }
            catch (Exception ex)
            {
                // The exception is attached to the SPI error state and then rethrown with a bare
                // throw, which keeps the original stack trace. The finally block still calls
                // SPIExit.
                SPIBaseSource.SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Returns the value associated with the ItemName or the default value. Database is not modified.
        /// </summary>
        public string ControlValueGet(string ItemName, string DefaultValue)
        {
            string Result = null;
            int RoutineIdx = 0;

            // Result starts as the default so that the finally block's log line has a value even
            // when the query throws.
            Result = DefaultValue;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ControlValueGet", SPIBase.EnterExitTraceLevels.Module);

                // Each call opens and disposes its own wrapper at ReadCommitted, so the read sees
                // only committed rows and nothing stays open between calls.
                using (MFTEntitiesWrapper Entities = CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                {
                    MftEntities EntitiesContext = Entities.MFTEntities;

                    // FirstOrDefault returns null when no row has this ItemName. If several rows
                    // share the name, the query has no ordering, so whichever row the database
                    // returns first wins.
                    Result = EntityHelper.ExecuteLinqQuery(() =>
                        (from i in EntitiesContext.SPI_Controls
                         where i.ItemName == ItemName
                         select i.StringValue).FirstOrDefault(), "ControlValueGet");

                    // A missing row (null) and a stored empty string both fall back to
                    // DefaultValue. For example, a row with StringValue "" and a default of "X"
                    // returns "X"; an empty string comes back only when DefaultValue is itself
                    // empty.
                    if ((Result ?? "").Length == 0)
                    {
                        Result = DefaultValue;
                    }
                }
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                // Logging sits in finally, so the item is logged even when the query fails; in
                // that case Result still holds DefaultValue.
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                {
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Item={0} returned as {1}", ItemName, Result), true, true);
                }

                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }

            return Result;
        }

        /// <summary>
        /// Save (add or update) value in control table.  This must commit the change to the database.
        /// </summary>
        public void ControlValueSet(string ItemName, string NewValue)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ControlValueSet", SPIBase.EnterExitTraceLevels.Module);

                using (MFTEntitiesWrapper Entities = CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                {
                    MftEntities EntitiesContext = Entities.MFTEntities;

                    // The query is tracked (no AsNoTracking) so that the edits to the loaded row
                    // below are picked up by SaveChanges.
                    SPI_Control ControlItem = EntityHelper.ExecuteLinqQuery(() =>
                      (from i in EntitiesContext.SPI_Controls
                       where i.ItemName == ItemName
                       select i).FirstOrDefault(),
                       "ControlItem");
                    // This is an upsert: an unknown ItemName gets a new row added to the context,
                    // and an existing row is updated in place.
                    if (ControlItem == null)
                    {
                        ControlItem = new SPI_Control() { ItemName = ItemName };
                        EntitiesContext.SPI_Controls.Add(ControlItem);
                    }
                    ControlItem.AlterHubId = HubId;
                    // A null NewValue is stored as an empty string, which the string
                    // ControlValueGet then reports as its default.
                    ControlItem.StringValue = NewValue ?? "";
                    // The audit fields are stamped on every save, whether insert or update, with
                    // the current hub, the UTC time and the user and machine names.
                    ControlItem.AlterDate = DateTime.UtcNow;
                    ControlItem.AlterUser = SPIBaseW.UserAndMachineNames;

                    // The change is committed inside this call, and the context is disposed right
                    // after, so nothing is left pending for the caller.
                    SaveChanges(EntitiesContext);
                }
                // The log line is written only after a successful save, because an exception jumps
                // past it to the catch block.
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                {
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Item={0} saved in the database as {1}", ItemName, NewValue ?? ""), true, true);
                }
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Returns the value associated with the ItemName or the default value. Database is not modified.
        /// </summary>
        public int ControlValueGet(string ItemName, int DefaultValue)
        {
            int Result = 0;
            int RoutineIdx = 0;

            Result = DefaultValue;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ControlValueGet", SPIBase.EnterExitTraceLevels.Module);

                using (MFTEntitiesWrapper Entities = CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                {
                    MftEntities EntitiesContext = Entities.MFTEntities;

                    // AsNoTracking is used because the row is only read. The whole row is loaded
                    // because the number lives in BigIntValue, not StringValue.
                    SPI_Control DBValue = EntityHelper.ExecuteLinqQuery(() =>
                      (from i in EntitiesContext.SPI_Controls
                       where i.ItemName == ItemName
                       select i).AsNoTracking().FirstOrDefault(),
                       "DBValue");
                    // Only a missing row yields DefaultValue. An existing row always yields its
                    // BigIntValue, so a stored 0 returns 0, unlike the string overload, which
                    // falls back on an empty value.
                    if (DBValue == null)
                    {
                        Result = DefaultValue;
                    }
                    else
                    {
                        // Convert.ToInt32 throws OverflowException for a stored number outside the
                        // Int32 range, such as 3,000,000,000; the catch block attaches and
                        // rethrows it.
                        Result = Convert.ToInt32(DBValue.BigIntValue);
                    }
                }
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                {
                    // The {1:n0} format adds group separators, so 1234567 is logged as "1,234,567"
                    // under an English culture.
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Item={0} returned as {1:n0}", ItemName, Result), true, true);
                }

                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }

            return Result;
        }

        /// <summary>
        /// Returns the value associated with the ItemName or the default value. Database is not modified.
        /// </summary>
        public bool ControlValueGet(string ItemName, bool DefaultValue)
        {
            bool Result = false;
            int RoutineIdx = 0;

            Result = DefaultValue;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ControlValueGet", SPIBase.EnterExitTraceLevels.Module);

                using (MFTEntitiesWrapper Entities = CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                {
                    MftEntities EntitiesContext = Entities.MFTEntities;

                    SPI_Control DBValue = EntityHelper.ExecuteLinqQuery(() =>
                      (from i in EntitiesContext.SPI_Controls
                       where i.ItemName == ItemName
                       select i).AsNoTracking().FirstOrDefault(),
                       "DBValue");
                    if (DBValue == null)
                    {
                        Result = DefaultValue;
                    }
                    else
                    {
                        // Convert.ToBoolean maps any nonzero number to true and zero to false; for
                        // example, a stored 5 returns true.
                        Result = Convert.ToBoolean(DBValue.BigIntValue);
                    }
                }
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                {
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Item={0} returned as {1}", ItemName, Result), true, true);
                }

                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }

            return Result;
        }

        /// <summary>
        /// Create a new (blank) database.
        /// </summary>
        /// <remarks>
        /// After a database is created, various control and default tables are loaded.
        /// </remarks>
        public async Task CreateNewDatabaseAsync(string SQLInstanceName, string DatabaseName, string DatabasePath, string Register1, string Register2, string FailoverServer, string AgentReg1, string AgentReg2, X509FindType AgentCertFindType, string AgentCertMatchValue)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".CreateNewDatabaseAsync", SPIBase.EnterExitTraceLevels.Module);

                // The database guid is cleared first; a new one is written as the DatabaseGuid
                // control value near the end of creation.
                _DBGuid = Guid.Empty;

                // This builder names DatabaseName as its catalog, and its string becomes the
                // connection used by everything after the optional CREATE DATABASE.
                var partialConnectionBuilder = new SqlConnectionStringBuilder();
                partialConnectionBuilder.ApplicationName = "EntityFramework";
                partialConnectionBuilder.DataSource = SQLInstanceName;
                partialConnectionBuilder.FailoverPartner = FailoverServer;

                partialConnectionBuilder.InitialCatalog = DatabaseName;

                partialConnectionBuilder.MultipleActiveResultSets = true;
                partialConnectionBuilder.AsynchronousProcessing = true;
                // Two reconnect retries, a 30-second connect timeout and a pool cap of 1000
                // connections, the same values the CREATE DATABASE builder uses below.
                partialConnectionBuilder.ConnectRetryCount = 2;
                partialConnectionBuilder.ConnectTimeout = 30;
                partialConnectionBuilder.MaxPoolSize = 1000;
                partialConnectionBuilder.TransparentNetworkIPResolution = false;

                // A non-empty Register2 selects SQL Server login, with Register1 as the user and
                // Register2 as the password. Otherwise Windows integrated security is used, even
                // if Register1 is set.
                if ((Register2 ?? "").Length > 0)
                {
                    partialConnectionBuilder.IntegratedSecurity = false;
                    partialConnectionBuilder.UserID = Register1;
                    partialConnectionBuilder.Password = Register2;
                }
                else
                {
                    partialConnectionBuilder.IntegratedSecurity = true;
                }

                // The provider string is set, and _EntityConnectionString cleared, before
                // CreateMftEntitiesWrapper is first called below.
                this.DBProviderConnectionString = partialConnectionBuilder.ConnectionString;
                _EntityConnectionString = null;

                using (MFTEntitiesWrapper EntitiesWrapper = CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                {
                    MftEntities EntitiesContext = EntitiesWrapper.MFTEntities;

                    // With an empty DatabasePath nothing is created: the database must already
                    // exist, and it is only checked for emptiness further down.
                    if ((DatabasePath ?? "").Length > 0)
                    {
                        // An existing database is reused, not recreated, so the blank-database
                        // check below decides whether it can be used.
                        if (EntitiesContext.Database.Exists() == false)
                        {
                            // If the database does not exist, create it

                            var createDatabaseBuilder = new SqlConnectionStringBuilder();  // Only create the database - you cannot alter security, number of connections until after database exists.
                            // This builder has no InitialCatalog, FailoverPartner or MARS because
                            // the target database does not exist yet; the connection opens the
                            // login's default database instead.
                            createDatabaseBuilder.ApplicationName = "EntityFramework";
                            createDatabaseBuilder.DataSource = SQLInstanceName;
                            createDatabaseBuilder.AsynchronousProcessing = true;
                            createDatabaseBuilder.ConnectRetryCount = 2;
                            createDatabaseBuilder.ConnectTimeout = 30;
                            createDatabaseBuilder.MaxPoolSize = 1000;
                            createDatabaseBuilder.TransparentNetworkIPResolution = false;

                            if ((Register2 ?? "").Length > 0)
                            {
                                createDatabaseBuilder.IntegratedSecurity = false;
                                createDatabaseBuilder.UserID = Register1;
                                createDatabaseBuilder.Password = Register2;
                            }
                            else
                            {
                                createDatabaseBuilder.IntegratedSecurity = true;
                            }

                            using (SqlConnection myConnection = new SqlConnection(createDatabaseBuilder.ConnectionString))
                            {
                                myConnection.Open();

                                // Names are escaped for where they appear: ']' is doubled inside
                                // the bracketed identifier and "'" inside string literals. The log
                                // path drops the last four characters of DatabasePath and appends
                                // "_log.ldf", so D:\Data\Mft.mdf gives D:\Data\Mft_log.ldf. A path
                                // shorter than four characters makes Substring throw.
                                using (SqlCommand aCommand = new SqlCommand(String.Format(@"CREATE DATABASE [{0}] ON PRIMARY (NAME = '{3}', FILENAME='{1}', FILEGROWTH = 50MB) LOG ON (NAME = '{3}_Log', FILENAME = '{2}', SIZE = 20, FILEGROWTH = 20%) COLLATE Latin1_General_CI_AS_KS_WS ", DatabaseName.Replace("]", "]]"), DatabasePath.Replace("'", "''"), (DatabasePath.Substring(0, DatabasePath.Length - 4) + "_log.ldf").Replace("'", "''"), DatabaseName.Replace("'", "''")), myConnection))
                                {
                                    aCommand.ExecuteNonQuery();
                                }

                                // AUTO_CLOSE and AUTO_SHRINK are turned off right after creation.
                                // WITH ROLLBACK AFTER 30 SECONDS gives other sessions 30 seconds
                                // before their open transactions are rolled back.
                                using (SqlCommand aCommand = new SqlCommand(String.Format(@"ALTER DATABASE [{0}] SET AUTO_CLOSE OFF WITH ROLLBACK AFTER 30 SECONDS", DatabaseName.Replace("]", "]]")), myConnection))
                                {
                                    aCommand.ExecuteNonQuery();
                                }

                                using (SqlCommand aCommand = new SqlCommand(String.Format(@"ALTER DATABASE [{0}] SET AUTO_SHRINK OFF WITH ROLLBACK AFTER 30 SECONDS", DatabaseName.Replace("]", "]]")), myConnection))
                                {
                                    aCommand.ExecuteNonQuery();
                                }
                            }
                        }
                    }

                    // Verify that the database is blank!
                    using (SqlConnection myConnection = new SqlConnection(DBProviderConnectionString))
                    {
                        myConnection.Open();
                        // Verify database is empty
                        using (SqlCommand aCommand = new SqlCommand(
                            "select count(*) from sys.Tables where type='U' and name not like 'sys%'", myConnection))
                        {
                            // Any user table whose name does not start with "sys" counts. Even one
                            // such table aborts creation with an SPIException, and the finally
                            // block still clears the connection string.
                            if (Convert.ToInt32(aCommand.ExecuteScalar()) > 0)
                            {
                                throw new SPIException(SPIBaseSource.cSPI, null, 0, string.Format("The database ({0}, {1}) contains user tables and cannot be used. ", SQLInstanceName, DatabaseName));
                            }
                        }
                    }

                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    {
                        SPIBaseSource.cSPI.cSPILog.InsertMsg("Creating tables and schema for connection: " + DisplayableConnectionString(DBProviderConnectionString), true, true);
                    }

                    // Passing true forces the context's database initializer to run now, even if
                    // it already ran for this context type in the process.
                    EntitiesContext.Database.Initialize(true);

                    using (SqlConnection SQLconn = new SqlConnection(DBProviderConnectionString))
                    {
                        // The table DDL is generated from the entity model as one script and run
                        // on its own connection before any rows are added through the context.
                        var createTablesScript = ((System.Data.Entity.Infrastructure.IObjectContextAdapter)EntitiesContext).ObjectContext.CreateDatabaseScript();

                        SQLconn.Open();  // This is a blank database; the command should be valid

                        if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        {
                            SPIBaseSource.cSPI.cSPILog.InsertMsg("Creating tables:" + Environment.NewLine + createTablesScript, true, true);
                        }

                        using (SqlCommand SQLCmd = new SqlCommand(createTablesScript, SQLconn))
                        {
                            await SQLCmd.ExecuteNonQueryAsync();
                        }
                    }

                    // The placeholder rows named "(Dummy)" use Guid.Empty or 0 keys and blank
                    // text, and each is saved before the next is added. The RuleSet below uses
                    // DesktopFolderId Guid.Empty, the key given to this folder, and the RootPath
                    // uses RuleSetId Guid.Empty, the key given to the placeholder rule set.
                    var tempValue = new DesktopFolder()
                    {
                        AlterDate = DateTime.UtcNow,
                        AlterUser = SPIBaseW.UserAndMachineNames,
                        DesktopFolderId = Guid.Empty,
                        Flags = 1,
                        FolderName = "(Dummy)",
                        FolderDescription = ""
                    };
                    EntitiesContext.DesktopFolders.Add(tempValue); // Save to get an Id
                    await SaveChangesAsync(EntitiesContext);

                    var tempRuleSet = new RuleSet()
                    {
                        AlterDate = DateTime.UtcNow,
                        AlterUser = SPIBaseW.UserAndMachineNames,
                        DesktopFolderId = Guid.Empty,
                        RuleSetDesc = "",
                        RuleSetName = "(Dummy)",
                        RuleSetId = Guid.Empty
                    };
                    EntitiesContext.RuleSets.Add(tempRuleSet); // Save to get an Id
                    await SaveChangesAsync(EntitiesContext);

                    var SvrFolder = new ServerFolder()
                    {
                        AlterDate = DateTime.UtcNow,
                        AlterHubId = 0,
                        AlterUser = SPIBaseW.UserAndMachineNames,
                        FolderDescription = "",
                        FolderName = "(Dummy)",
                        Flags = 0,
                        FolderType = 0,
                        ParentServerFolderId = Guid.Empty,
                        ServerFolderId = Guid.Empty
                    };
                    EntitiesContext.ServerFolders.Add(SvrFolder); // Save to get an Id
                    await SaveChangesAsync(EntitiesContext);

                    // Apart from its name, IsEnabled = true, SystemLimitPercentOfNet = 1 and the
                    // CertFindType value, every field of the placeholder server is zero, empty or
                    // DBDateZero.
                    var Svr = new Server()
                    {
                        AgentOptions = 0,
                        AgentReg1 = "",
                        AgentReg2 = "",
                        AgentTracePath = "",
                        AlterDate = DateTime.UtcNow,
                        AlterHubId = 0,
                        AlterUser = SPIBaseW.UserAndMachineNames,
                        CertFindType = (int)X509FindType.FindByTimeNotYetValid,
                        CertMatchValue = "",
                        ClientId = "",
                        DateChecked = SPIBase.DBDateZero,
                        DBReg1 = "",
                        DBReg2 = "",
                        DomainName = "",
                        Flags = 0,
                        HubId = 0,
                        IsEnabled = true,
                        LicensedUse = 0,
                        MaxBlockSizeK = 0,
                        MaxDiskBusy = 0.0f,
                        MaxFileCopies = 0,
                        NetSubType = 0,
                        NetType = 0,
                        ProductUse = 0,
                        Provider = "",
                        Security = "",
                        Security2 = 0,
                        SendIPAddress = "",
                        ServerId = 0,
                        ServerName = "(Dummy)",
                        ServiceConfigFlags = 0,
                        ServiceVersion = "",
                        StorageAccessName = "",
                        StorageType = 0,
                        SV_Flags = 0,
                        SV_Type = 0,
                        SystemLimitBytesPerMS = 0.0f,
                        SystemLimitPercentOfNet = 1,
                        VersionMajor = 0,
                        VersionMinor = 0
                    };
                    EntitiesContext.Servers.Add(Svr); // Save to get an Id
                    await SaveChangesAsync(EntitiesContext);

                    var Vol = new Volume()
                    {
                        AgentId = 0,
                        AlterDate = DateTime.UtcNow,
                        AlterUser = SPIBaseW.UserAndMachineNames,
                        VolumeId = 0,
                        VolumeName = "(Dummy)",
                        VolumePath = ""
                    };
                    EntitiesContext.Volumes.Add(Vol); // Save to get an Id
                    await SaveChangesAsync(EntitiesContext);

                    var ftpProfile = new FtpProfile()
                    {
                        AlterDate = DateTime.UtcNow,
                        AlterUser = SPIBaseW.UserAndMachineNames,
                        CertificateHash = "",
                        CertificatePassword = "",
                        CertificatePath = "",
                        ClientIdentifier = "",
                        CongestionControlAggression = 0,
                        CongestionControlStrategy = 0,
                        Flags2 = 0,
                        FtpProfileId = Guid.Empty,
                        HostName = "",
                        LocalWorkingDirectory = "",
                        ProfileName = "(Dummy)",
                        ProxyBypass = "",
                        ProxyName = "",
                        ProxyPassword = "",
                        ProxyUserName = "",
                        SSHFingerPrint = ""
                    };
                    EntitiesContext.FtpProfiles.Add(ftpProfile);
                    await SaveChangesAsync(EntitiesContext);

                    var tempArchiveRule = new ArchiveRule()
                    {
                        AlterDate = DateTime.UtcNow,
                        AlterUser = SPIBaseW.UserAndMachineNames,
                        ArchiveRuleId = Guid.Empty,
                        ArchiveRuleName = "(Dummy)"
                    };
                    EntitiesContext.ArchiveRules.Add(tempArchiveRule); // Save to get an Id
                    await SaveChangesAsync(EntitiesContext);

                    // The placeholder root path sets every date to DBDateZero and every id to
                    // Guid.Empty or 0, including the RuleSetId, ScheduleId and VolumeId it refers
                    // to.
                    var tempRootPath = new RootPath()
                    {
                        AlterDate = DateTime.UtcNow,
                        AlterUser = SPIBaseW.UserAndMachineNames,
                        AltRootPath = "",
                        BackupRootPathId = System.Guid.Empty,
                        FileId = 0,
                        FtpRegister1 = "",
                        FtpRegister2 = "",
                        IsBackupRoot = false,
                        LastBackupPurgeDate = SPIBase.DBDateZero,
                        LastRootScanDate = SPIBase.DBDateZero,
                        LastRootScanDuration = 0,
                        LastRootScanNumFiles = 0,
                        LastRootScanNumFolders = 0,
                        LastStopped = SPIBase.DBDateZero,
                        Path = "(Dummy)",
                        RootGroupId = 0,
                        RootPathId = System.Guid.Empty,
                        RuleSetId = Guid.Empty,
                        ScheduleId = System.Guid.Empty,
                        StorageType = 0,
                        VolumeId = 0,
                    };
                    EntitiesContext.RootPaths.Add(tempRootPath); // Save to get an Id
                    await SaveChangesAsync(EntitiesContext);

                    // The real default group gets a fresh Guid, unlike the Guid.Empty placeholder
                    // folder, but keeps the same Flags value of 1.
                    var aGrp = new DesktopFolder()
                    {
                        AlterDate = DateTime.UtcNow,
                        AlterUser = SPIBaseW.UserAndMachineNames,
                        DesktopFolderId = Guid.NewGuid(),
                        Flags = 1,
                        FolderName = "(Default Group)",
                        FolderDescription = ""
                    };

                    EntitiesContext.DesktopFolders.Add(aGrp);
                    await SaveChangesAsync(EntitiesContext);

                    // The "Always On" set uses the fixed id MFTEnums.AlwaysOnIntervalId rather
                    // than a new Guid, and, like the schedule below, is stamped with AlterHubId 1.
                    var SpecialSet = new IntervalSet()
                    {
                        AlterDate = DateTime.UtcNow,
                        AlterHubId = 1,
                        AlterUser = SPIBaseW.UserAndMachineNames,
                        Flags = 0,
                        IntervalSetId = MFTEnums.AlwaysOnIntervalId,
                        IntervalSetName = "Always On"
                    };

                    EntitiesContext.IntervalSets.Add(SpecialSet);

                    // The set's single interval covers all seven days with StartTime and EndTime
                    // both 0. The set and the interval are added before one SaveChangesAsync, so
                    // they are committed together.
                    var AlwaysOn = new Interval()
                    {
                        AlterDate = DateTime.UtcNow,
                        AlterHubId = 1,
                        AlterUser = SPIBaseW.UserAndMachineNames,
                        EndTime = 0.0f,
                        Flags = 0,
                        IntervalId = Guid.NewGuid(),
                        IntervalSetId = SpecialSet.IntervalSetId,
                        PriorityAdjust = 0,
                        StartTime = 0.0f,
                        UseOnFriday = true,
                        UseOnMonday = true,
                        UseOnSaturday = true,
                        UseOnSunday = true,
                        UseOnThursday = true,
                        UseOnTuesday = true,
                        UseOnWednesday = true
                    };
                    EntitiesContext.Intervals.Add(AlwaysOn);
                    await SaveChangesAsync(EntitiesContext);

                    // The "Manual Start" schedule uses the fixed id
                    // MFTEnums.ManualStartScheduleId, and both its local and remote script
                    // max-error levels are EventSeverity.Warn converted to short.
                    var SpecialSchedule = new Schedule()
                    {
                        AlterDate = DateTime.UtcNow,
                        AlterHubId = 1,
                        AlterUser = SPIBaseW.UserAndMachineNames,
                        Description = "",
                        FilterFileSize = 0.0f,
                        Flags = 8,
                        LocalScriptOnFinish = "",
                        LocalScriptOnFinishMaxError = Convert.ToInt16(SPIBase.EventSeverity.Warn),
                        LocalScriptOnStart = "",
                        LocalScriptWait = 0,
                        Recurrence = "",
                        RemoteScriptOnFinish = "",
                        RemoteScriptOnFinishMaxError = Convert.ToInt16(SPIBase.EventSeverity.Warn),
                        RemoteScriptOnStart = "",
                        RemoteScriptWait = 0,
                        Repeat = 0,
                        RepeatInterval = 0,
                        RepeatUntil = 0,
                        RetryCount = 0,
                        RetryWait = 0,
                        RunTime = 0,
                        SchedInterval = 0,
                        ScheduleId = MFTEnums.ManualStartScheduleId,
                        ScheduleName = "Manual Start",
                        TermTime = 0
                    };
                    EntitiesContext.Schedules.Add(SpecialSchedule);
                    await SaveChangesAsync(EntitiesContext);

                    // Set up case sensitive columns.  Case insensitive MS SQL columns cause lots of extra searches and comparisons (ie: redundant with checking for changed file path case)
                    await ExecuteSqlCommandAsync(EntitiesContext, @"ALTER TABLE FileIdDefinitions ALTER COLUMN [FullPath] [nvarchar](MAX) COLLATE Latin1_General_BIN2 NOT NULL ");
                    await ExecuteSqlCommandAsync(EntitiesContext, @"ALTER TABLE FileIdDefinitions ALTER COLUMN [FullPathUpper] [nvarchar](MAX) COLLATE Latin1_General_BIN2 NOT NULL ");
                    await ExecuteSqlCommandAsync(EntitiesContext, @"ALTER TABLE FileIdDefinitions ALTER COLUMN [FullPathKey] [nvarchar](400) COLLATE Latin1_General_BIN2 NOT NULL ");
                    await ExecuteSqlCommandAsync(EntitiesContext, @"ALTER TABLE FileStates ALTER COLUMN [FileNameKey] [nvarchar](255) COLLATE Latin1_General_BIN2 NOT NULL ");
                    await ExecuteSqlCommandAsync(EntitiesContext, @"ALTER TABLE FileStates ALTER COLUMN [FileName] [nvarchar](255) COLLATE Latin1_General_BIN2 NOT NULL ");
                    await ExecuteSqlCommandAsync(EntitiesContext, @"ALTER TABLE QueuedFolderScans ALTER COLUMN [VolScanPath] [nvarchar](MAX) COLLATE Latin1_General_BIN2 NOT NULL ");
                    await ExecuteSqlCommandAsync(EntitiesContext, @"ALTER TABLE QueuedFolderScans ALTER COLUMN [VolScanPathKey] [nvarchar](400) COLLATE Latin1_General_BIN2 NOT NULL ");
                    await ExecuteSqlCommandAsync(EntitiesContext, @"ALTER TABLE QueuedStateScans ALTER COLUMN [Subfolder] [nvarchar](MAX) COLLATE Latin1_General_BIN2 NOT NULL ");
                    await ExecuteSqlCommandAsync(EntitiesContext, @"ALTER TABLE QueuedStateScans ALTER COLUMN [SubfolderKey] [nvarchar](400) COLLATE Latin1_General_BIN2 NOT NULL ");

                    // The script is read from the application folder. A missing DBInitialize.sql
                    // makes ReadAllText throw, which stops creation before the database guid, hub
                    // id and archive rules are written.
                    var SQL = System.IO.File.ReadAllText(SPIBaseSource.cSPI.SPI_GetAppPath() + "DBInitialize.sql");
                    await ExecuteSQLScriptAsync(SQL, EntitiesContext);

                    // The hub id is set after the schema script runs and before the default
                    // archive rules are created; the hub rows take the database guid, so it is
                    // written first.
                    ControlValueSet("DatabaseGuid", System.Guid.NewGuid());
                    // The agent credentials and the certificate find type and match value are
                    // passed to the hub setup, which uses the same context that seeded the rows
                    // above.
                    await SetHubIdForNewDatabaseAsync(EntitiesContext, AgentReg1, AgentReg2, AgentCertFindType, AgentCertMatchValue);

                    await CreateDefaultArchiveRulesAsync(EntitiesContext);
                }
                // The version and product name are written after the using block closes, each
                // through ControlValueSet's own context. If any earlier step throws, this method
                // does not write MftDBVersion.
                ControlValueSet("MftDBVersion", CurrentMftDbVersion);
                ControlValueSet("ProductName", SPIBaseSource.cSPI.ProductName);
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                // The connection string is cleared on success and on failure alike, so after this
                // method the instance has no provider connection string until one is set again.
                DBProviderConnectionString = "";
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Enable the DB for multiple hubs.
        /// </summary>
        public void EnableMultipleHubs()
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".EnableMultipleHubs", SPIBase.EnterExitTraceLevels.Module);

                using (MFTEntitiesWrapper Entities = CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                {
                    MftEntities EntitiesContext = Entities.MFTEntities;

                    // On any other database type nothing is changed, though the wrapper is still
                    // opened and disposed.
                    if (IsSQLServer)
                    {
                        using (SqlConnection myConnection = new SqlConnection(DBProviderConnectionString))
                        {
                            // The database-level settings go through a separate SqlConnection
                            // opened from DBProviderConnectionString. The database name comes from
                            // the entity connection, with ']' doubled for the brackets.
                            myConnection.Open();

                            // This allows transactions to request SNAPSHOT isolation; it does not
                            // change the default isolation level of other sessions.
                            SqlCommand aCommand = new SqlCommand(string.Format("ALTER DATABASE [{0}] SET ALLOW_SNAPSHOT_ISOLATION ON;", EntitiesContext.Database.Connection.Database.Replace("]", "]]")), myConnection);
                            aCommand.ExecuteNonQuery();

                            // Change tracking must be on for the database before any table can
                            // enable it, so this runs before the ALTER TABLE statements. Changes
                            // are kept for 30 days.
                            aCommand = new SqlCommand(string.Format("ALTER DATABASE [{0}] SET CHANGE_TRACKING = ON (CHANGE_RETENTION = 30 DAYS)", EntitiesContext.Database.Connection.Database.Replace("]", "]]")), myConnection);
                            aCommand.ExecuteNonQuery();
                        }
                        // Tables that can be edited by the administration program
                        ExecuteSqlCommand(EntitiesContext, "ALTER TABLE [AgentConfigs] ENABLE CHANGE_TRACKING");
                        ExecuteSqlCommand(EntitiesContext, "ALTER TABLE [AgentConnections] ENABLE CHANGE_TRACKING");
                        ExecuteSqlCommand(EntitiesContext, "ALTER TABLE [AlertDefns] ENABLE CHANGE_TRACKING");
                        ExecuteSqlCommand(EntitiesContext, "ALTER TABLE [ArchiveRuleIntervals] ENABLE CHANGE_TRACKING");
                        ExecuteSqlCommand(EntitiesContext, "ALTER TABLE [ArchiveRules] ENABLE CHANGE_TRACKING");
                        ExecuteSqlCommand(EntitiesContext, "ALTER TABLE [DesktopFolders] ENABLE CHANGE_TRACKING");
                        ExecuteSqlCommand(EntitiesContext, "ALTER TABLE [FileStates] ENABLE CHANGE_TRACKING");
                        ExecuteSqlCommand(EntitiesContext, "ALTER TABLE [FtpProfiles] ENABLE CHANGE_TRACKING");
                        ExecuteSqlCommand(EntitiesContext, "ALTER TABLE [Intervals] ENABLE CHANGE_TRACKING");
                        ExecuteSqlCommand(EntitiesContext, "ALTER TABLE [IntervalSets] ENABLE CHANGE_TRACKING");
                        ExecuteSqlCommand(EntitiesContext, "ALTER TABLE [IntervalSizeFilters] ENABLE CHANGE_TRACKING");
                        ExecuteSqlCommand(EntitiesContext, "ALTER TABLE [RootPaths] ENABLE CHANGE_TRACKING");
                        ExecuteSqlCommand(EntitiesContext, "ALTER TABLE [RulePaths] ENABLE CHANGE_TRACKING");
                        ExecuteSqlCommand(EntitiesContext, "ALTER TABLE [Rules] ENABLE CHANGE_TRACKING");
                        ExecuteSqlCommand(EntitiesContext, "ALTER TABLE [RuleSets] ENABLE CHANGE_TRACKING");
                        ExecuteSqlCommand(EntitiesContext, "ALTER TABLE [Schedules] ENABLE CHANGE_TRACKING");
                        ExecuteSqlCommand(EntitiesContext, "ALTER TABLE [Security] ENABLE CHANGE_TRACKING");
                        ExecuteSqlCommand(EntitiesContext, "ALTER TABLE [Servers] ENABLE CHANGE_TRACKING");
                        ExecuteSqlCommand(EntitiesContext, "ALTER TABLE [SmtpProfiles] ENABLE CHANGE_TRACKING");
                        ExecuteSqlCommand(EntitiesContext, "ALTER TABLE [Volumes] ENABLE CHANGE_TRACKING");
                    }
                }
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }
    }
}
