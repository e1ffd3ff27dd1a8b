/*
 * Opens and checks the database that the program will use, then updates the locally stored
 * database list. ValidateDBAsync picks a saved configuration row, or asks the user for one, and
 * decrypts its stored credentials. It builds a SQL connection string, test-opens the database and
 * reads its version. It then creates an empty database, repairs or upgrades an old one, or loops
 * back to the open dialog through the OpenConfigAgain label. After that it resolves the hub
 * identity, prunes old configuration rows and rebuilds DbMRUList. Failures come back as the
 * returned SPIException instead of being thrown, and the caller's previous connection string is
 * put back.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Data;
using LandaRia;
using SPIStdBaseWLib;
using System.Data.SqlClient;
using System.Windows;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using SPICryptoLib;
using System.Threading;

namespace MftDbLib
{
    public partial class MftDb
    {
        /// <summary>
        /// Returns null on success or an SPIException describing why no database was opened.
        /// MRUItem picks a configuration by DBConfigId; null means the row with the newest
        /// LastAccess. The Options flags decide whether dialogs may appear, whether an older
        /// version is accepted and whether a new database is created. The method changes
        /// DBProviderConnectionString, _HubId, _HubName and the stored configuration as side
        /// effects.
        /// </summary>
        public async Task<SPIException> ValidateDBAsync(DbMRUItem MRUItem = null, Window ParentWindow = null, ValidateDB_Options Options = ValidateDB_Options.PromptOnError)
        {
            // Stays null unless a catch block or the terminate check assigns it; the finally block
            // treats a non-null value as failure.
            SPIException ret = null;
            int TraceId = 0;
            // Saved so the finally block can put back the caller's connection string when
            // validation fails. Each loop pass clears the string before it is rebuilt.
            string TempConnString = DBProviderConnectionString ?? "";
            // Becomes true only after this call has written UpgradeStartTime as an upgrade lock.
            // The finally block then resets the lock whether or not an exception occurred, so a
            // successful upgrade also releases it.
            bool CleanupUpgradeIfException = false;

            try
            {
                DateTime ExpireMRUDate;
                // Paired with the SPIExit call in the finally block, so the trace is closed on
                // every exit path, including the early return.
                TraceId = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ValidateDBAsync");
                // Cleared at the start of each validation, so no earlier database's value survives
                // a failed open.
                _DBGuid = Guid.Empty;
                if ((DBProviderName ?? string.Empty).Length == 0)
                {
                    throw new System.ApplicationException("You cannot access the database before setting DBProviderName.");
                }
                // ForcePrompt implies PromptOnError, so forcing the dialog also allows the later
                // error prompts.
                if ((Options & ValidateDB_Options.ForcePrompt) != 0)
                {
                    Options |= ValidateDB_Options.PromptOnError;
                }
                // Without an interactive user, all prompting flags are removed. Every later
                // failure then throws instead of showing a dialog.
                if (!Environment.UserInteractive)
                {
                    Options &= ~(ValidateDB_Options.PromptOnError | ValidateDB_Options.ForcePrompt | ValidateDB_Options.ForceCredentials);
                }
                // The configuration dataset is loaded lazily, the first time validation runs.
                if (MftDBDataSet == null)
                {
                    LoadMFTDbConfig();
                }
                MftDBConfig.DBConfigRow DBConfigRec = null;
                if (MRUItem != null)
                {
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    {
                        SPIBaseSource.cSPI.cSPILog.InsertMsg("Attempting to open: " + MRUItem.ToString(), true, true);
                    }
                    // FirstOrDefault gives null when the MRU item's DBConfigId no longer exists in
                    // the configuration table.
                    DBConfigRec = MftDBDataSet.DBConfig.Where(m => m.DBConfigId == MRUItem.DBConfigId).FirstOrDefault();
                    // A missing row is rebuilt from the MRU item only when prompting is off. With
                    // prompting on, the row stays null, and the check below forces the open dialog
                    // instead.
                    if (DBConfigRec == null && (Options & ValidateDB_Options.PromptOnError) == 0)
                    {
                        if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        {
                            SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("MRUItem.DBConfigId={0} was not found in the database configuration file. ", MRUItem.DBConfigId), true, true);
                        }
                        // The row comes from NewDBConfigRow and its fields are copied from the MRU
                        // item. It gets the default certificate match for this machine and
                        // SqlOnlyForHub set to true.
                        DBConfigRec = MftDBDataSet.DBConfig.NewDBConfigRow();
                        DBConfigRec.CertFindType = (int)X509FindType.FindBySubjectDistinguishedName;
                        DBConfigRec.CertMatchValue = string.Format("CN={0}, O=Example Vendor", "SPIMFT-" + MachineName.LocalMachine.ComputerName);
                        DBConfigRec.DatabaseName = MRUItem.DatabaseName;
                        DBConfigRec.DBConfigId = MRUItem.DBConfigId;
                        DBConfigRec.FailoverPartner = "";
                        DBConfigRec.Flags = 0;
                        DBConfigRec.HubId = MRUItem.HubId;
                        DBConfigRec.HubName = MRUItem.HubName;
                        DBConfigRec.LastAccess = MRUItem.LastAccess;
                        DBConfigRec.Register1 = MRUItem.Register1;
                        DBConfigRec.Register2 = MRUItem.Register2;
                        DBConfigRec.SQLInstanceName = MRUItem.SQLInstanceName;
                        DBConfigRec.SqlOnlyForHub = true;
                    }
                }
                else
                {
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    {
                        SPIBaseSource.cSPI.cSPILog.InsertMsg("Opening the last database accessed. ", true, true);
                    }
                    // Orders by LastAccess descending, so the most recently opened configuration
                    // is chosen; an empty table yields null.
                    DBConfigRec = MftDBDataSet.DBConfig.OrderByDescending(m => m.LastAccess).FirstOrDefault();
                }
                // No usable row: without prompting this is an error; with prompting the dialog is
                // forced so the user can pick or create one.
                if (DBConfigRec == null)
                {
                    if ((Options & ValidateDB_Options.PromptOnError) == 0)
                    {
                        throw new SPIException(SPIBaseSource.cSPI, null, 0, "No database has been configured. ", SPIBase.EventSeverity.SPI_SEV_ERROR, SPIBase.EventCategory.SPI_CAT_CANCEL);
                    }
                    Options |= ValidateDB_Options.ForcePrompt;
                }

                if (DBConfigRec != null)
                {
                    // A row missing any certificate setting gets the default subject-name match
                    // built from the local computer name. The credential decryption below then
                    // always has a find type and a value.
                    if (DBConfigRec.IsCertMatchValueNull() || (DBConfigRec.CertMatchValue ?? string.Empty).Length == 0
                        || DBConfigRec.IsCertFindTypeNull())
                    {
                        DBConfigRec.CertFindType = (int)X509FindType.FindBySubjectDistinguishedName;
                        DBConfigRec.CertMatchValue = string.Format("CN={0}, O=Example Vendor", "SPIMFT-" + MachineName.LocalMachine.ComputerName);
                    }
                }
                // Set only by the SQL error handler below; it decides whether a failed open is
                // retried after a pause.
                bool SqlRetryAllowed = false;
                // Computed once, before the OpenConfigAgain label, so the four-minute retry window
                // does not restart on each loop pass. For example, with no prompting, an open that
                // keeps failing with a fatal-class error is retried about every ten seconds plus
                // the connect time, until four minutes after this point.
                var SqlRetryAfter = DateTime.UtcNow.AddMinutes(4);
            // Every jump back lands here. The connection strings are cleared so that nothing from
            // the previous pass is reused.
            OpenConfigAgain:
                _EntityConnectionString = null;
                DBProviderConnectionString = "";
                // The terminate result is returned at once; the finally block restores the
                // caller's connection string.
                if (SPIBaseSource.cSPI.SPI_TerminateProgram)
                {
                    ret = new SPIException(SPIBaseSource.cSPI, null, 0, "Program is terminating.", LandaRia.SPIBase.EventSeverity.SPI_SEV_INFO, LandaRia.SPIBase.EventCategory.SPI_CAT_TERMINATE);
                    goto FuncExit;
                }

                // Recomputed on each pass because several branches below set ForcePrompt before
                // jumping back here.
                if ((Options & ValidateDB_Options.ForcePrompt) != 0)
                {
                    Options |= ValidateDB_Options.PromptOnError;
                }

                // These are filled by reference only when the open dialog runs, and they stay
                // empty on passes that use a stored configuration.
                string PlainTextUserId = "";
                string PlainTextPassword = "";
                // The dialog returns the chosen or created configuration row and fills the
                // plain-text user id and password. Cancelling throws, and the catch below turns
                // that into the returned result.
                if ((Options & ValidateDB_Options.ForcePrompt) != 0 || (Options & ValidateDB_Options.CreateNewDB) != 0)
                {
                    var OpenDBDialog = new OpenDatabase();
                    if (ParentWindow != null)
                    {
                        OpenDBDialog.Owner = ParentWindow;
                    }
                    else
                    {
                        // With no owner window, the dialog is centred on the screen instead of
                        // over a parent.
                        OpenDBDialog.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
                    }
                    DBConfigRec = OpenDBDialog.OpenOrCreateDatabase(ref PlainTextUserId, ref PlainTextPassword, this);
                    if (DBConfigRec == null)
                    {
                        throw new SPIException(SPIBaseSource.cSPI, null, 0, "Database open dialog was canceled. ", SPIBase.EventSeverity.SPI_SEV_INFO, SPIBase.EventCategory.SPI_CAT_CANCEL);
                    }
                }

                string UserId = "";
                string Password = "";
                // Stored credentials are used only if Register1 is set and either this program is
                // the FailOverAgent or the row is not marked SqlOnlyForHub. Otherwise a password
                // typed in the dialog is used, and if there is none, integrated security applies
                // further down.
                if ((DBConfigRec.Register1 ?? string.Empty).Length > 0
                    && (SPIBaseSource.cSPI.SPIProgramId == SPIBase.SPIProgramIds.FailOverAgent || !DBConfigRec.SqlOnlyForHub))
                {
                    // A Register1 value starting with "*7" selects certificate-based decryption.
                    // For both registers, the two-character prefix is stripped before the rest is
                    // read as Base64.
                    if (DBConfigRec.Register1.StartsWith("*7"))
                    {
                        string CertSubject = "SPIMFT-" + MachineName.LocalMachine.ComputerName;
                        var MatchType = (X509FindType)DBConfigRec.CertFindType;
                        string MatchValue = DBConfigRec.CertMatchValue;
                        // A stored find type of FindByTimeExpired is swapped for the default
                        // subject distinguished-name match for this machine.
                        if (MatchType == X509FindType.FindByTimeExpired)
                        {
                            MatchType = X509FindType.FindBySubjectDistinguishedName;
                            MatchValue = string.Format("CN={0}, O=Example Vendor", CertSubject);
                        }
                        StoreLocation StoreId = StoreLocation.LocalMachine;
                        // The certificate is searched for only in the local machine store.
                        var CertObject = CertificateCreator.FindCert(StoreId, MatchValue, MatchType);
                        // Without the certificate nothing can be decrypted. Only an administrator
                        // with prompting enabled is sent back to the open dialog to supply new
                        // credentials; every other case throws.
                        if (CertObject == null)
                        {
                            if ((Options & ValidateDB_Options.PromptOnError) != 0)
                            {
                                if (new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent()).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator))
                                {
                                    g_WPFThemes.DisplayAlert("The required Hub database certificate was not found. A new certificate must be create by supplying credentials for a database. You will be prompted to create a new database or open a database. If you open your database, be sure to click the credentials button. ", null, null, WindowStartupLocation.CenterOwner);
                                    Options |= ValidateDB_Options.ForcePrompt;
                                    DBConfigRec = null;
                                    goto OpenConfigAgain;
                                }
                                else
                                {
                                    throw new SPIException(SPIBaseSource.cSPI, null, 0, "The required Hub database certificate was not found. Create a new certificate by starting the Desktop as Administrator and re-opening you database explicitly or create a new database. You will need to provide new credentials for your database to trigger creating the certificate. ", LandaRia.SPIBase.EventSeverity.SPI_SEV_ERROR, LandaRia.SPIBase.EventCategory.SPI_CAT_CANCEL);
                                }
                            }
                            else
                            {
                                throw new SPIException(SPIBaseSource.cSPI, null, 0, "The required Hub database certificate was not found. Create a new certificate by starting the Desktop as Administrator and re-opening you database explicitly or create a new database. You will need to provide new credentials for your database to trigger creating the certificate. ", LandaRia.SPIBase.EventSeverity.SPI_SEV_ERROR, LandaRia.SPIBase.EventCategory.SPI_CAT_CANCEL);
                            }
                        }
                        // ToXmlString(true) exports the private key parameters, which the
                        // asymmetric decryptor needs to read both registers.
                        string SprivKey = CertObject.PrivateKey.ToXmlString(true);
                        using (var AsymCrypto = new SPICryptoLib.SPICrypto.Asymmetric())
                        {
                            UserId = AsymCrypto.Decrypt(new SPICryptoLib.SPICrypto.Data { Base64 = DBConfigRec.Register1.Substring(2) }, SprivKey).Text;
                            Password = AsymCrypto.Decrypt(new SPICryptoLib.SPICrypto.Data { Base64 = DBConfigRec.Register2.Substring(2) }, SprivKey).Text;
                        }
                    }
                    else
                    {
                        // Register1 and Register2 are translated with the selectors 1 and 2
                        // respectively; the same selector 2 is applied to the dialog's password
                        // below.
                        UserId = SPICrypto.Symmetric.TranslateFrom(DBConfigRec.Register1, 1);
                        Password = SPICrypto.Symmetric.TranslateFrom(DBConfigRec.Register2, 2);
                    }
                }
                else if ((PlainTextPassword ?? string.Empty).Length > 0)
                {
                    UserId = PlainTextUserId;
                    // The dialog's password is passed through the same TranslateFrom(..., 2) as a
                    // stored Register2, while the user id is taken as typed.
                    Password = SPICrypto.Symmetric.TranslateFrom(PlainTextPassword, 2);
                }

                // The connection allows multiple active result sets and asynchronous processing.
                // It retries the connect twice with a 30-second timeout and allows up to 1000
                // pooled connections. An empty FailoverPartner means there is no mirror partner.
                var BldSql = new SqlConnectionStringBuilder();
                BldSql.ApplicationName = "EntityFramework";
                BldSql.DataSource = DBConfigRec.SQLInstanceName;
                BldSql.FailoverPartner = DBConfigRec.FailoverPartner ?? "";
                BldSql.InitialCatalog = DBConfigRec.DatabaseName;
                BldSql.MultipleActiveResultSets = true;
                BldSql.AsynchronousProcessing = true;
                BldSql.ConnectRetryCount = 2;
                BldSql.ConnectTimeout = 30;
                BldSql.MaxPoolSize = 1000;
                BldSql.TransparentNetworkIPResolution = false;
                // A non-empty password selects SQL authentication with the decrypted user id. For
                // example, an empty Password leaves UserID unset and switches on integrated
                // Windows authentication.
                if ((Password ?? string.Empty).Length > 0)
                {
                    BldSql.IntegratedSecurity = false;
                    BldSql.UserID = UserId;
                    BldSql.Password = Password;
                }
                else
                {
                    BldSql.IntegratedSecurity = true;
                }

                DBProviderConnectionString = BldSql.ConnectionString;
                int CurrentDbVersion = 0;
                bool DbOpened = false;
                Exception InnerEx = null;
                // The connection is only test-opened and then disposed. DbOpened is set right
                // after Open, so if reading MftDBVersion fails, the database still counts as
                // opened and CurrentDbVersion stays 0. Flow then reaches the empty-database check
                // below.
                try
                {
                    using (var Conn = new SqlConnection(DBProviderConnectionString))
                    {
                        Conn.Open();
                        DbOpened = true;
                    }

                    // A database without the MftDBVersion control value reads as version 0.
                    CurrentDbVersion = ControlValueGet("MftDBVersion", 0);
                }
                catch (System.Data.SqlClient.SqlException sqlEx)
                {
                    InnerEx = new SPIException(SPIBaseSource.cSPI, sqlEx, 0, "Unable to open database.", SPIBase.EventSeverity.SPI_SEV_ERROR, SPIBase.EventCategory.SPI_CAT_CANCEL);

                    // Retrying is considered only for SQL errors of severity class 20 or higher.
                    // With prompting, the user decides each time; without it, retries continue
                    // until SqlRetryAfter. For example, a class 14 login failure is never retried.
                    SqlRetryAllowed = sqlEx.Class >= 20 && ((Options & ValidateDB_Options.PromptOnError) != 0 || DateTime.UtcNow < SqlRetryAfter);
                }
                catch (Exception ex)
                {
                    InnerEx = ex;
                    SPIBaseSource.cSPI.SPI_ErrAttach(0, "", false, -1, false, SPIBase.EventSeverity.SPI_SEV_NONE, SPIBase.EventCategory.SPI_CAT_NONE, InnerEx);
                }

                if (!DbOpened)
                {
                    if (SqlRetryAllowed)
                    {
                        // With prompting, the user's answer replaces the retry decision, so
                        // declining falls through to the alert below.
                        if ((Options & ValidateDB_Options.PromptOnError) != 0)
                        {
                            SqlRetryAllowed = g_WPFThemes.DisplayConfirm(
                                string.Format("The database ({0}, {1}) does not exist or cannot be opened. ", DBConfigRec.SQLInstanceName, DBConfigRec.DatabaseName) +
                                "Do you want to retry opening the database? " + Environment.NewLine + Environment.NewLine + SPIException.SPI_ExceptionMessage(InnerEx), null, null, System.Windows.WindowStartupLocation.CenterOwner);
                        }
                        if (SqlRetryAllowed)
                        {
                            // Blocks the calling thread for ten seconds before rebuilding the
                            // configuration and trying again.
                            Thread.Sleep(10000);
                            goto OpenConfigAgain;
                        }
                    }

                    // With retries exhausted or declined, prompting users are sent to the open
                    // dialog, and non-interactive callers get an error that wraps the original
                    // exception.
                    if ((Options & ValidateDB_Options.PromptOnError) != 0)
                    {
                        g_WPFThemes.DisplayAlert(
                            string.Format("The database ({0}, {1}) does not exist or cannot be opened. ", DBConfigRec.SQLInstanceName, DBConfigRec.DatabaseName) +
                            "You will be prompted to create a new database or open another existing database. " + Environment.NewLine + Environment.NewLine + SPIException.SPI_ExceptionMessage(InnerEx), null, null, System.Windows.WindowStartupLocation.CenterOwner);
                        Options |= ValidateDB_Options.ForcePrompt;
                        DBConfigRec = null;
                        goto OpenConfigAgain;
                    }
                    else
                    {
                        throw new SPIException(SPIBaseSource.cSPI, InnerEx, 0, string.Format("The database ({0}, {1}) does not exist or cannot be opened. ", DBConfigRec.SQLInstanceName, DBConfigRec.DatabaseName), SPIBase.EventSeverity.SPI_SEV_ERROR, SPIBase.EventCategory.SPI_CAT_CANCEL);
                    }
                }

                // Version 0 means either a foreign database or an empty one. Without prompting,
                // both are errors.
                if (CurrentDbVersion == 0)
                {
                    if ((Options & ValidateDB_Options.PromptOnError) == 0)
                    {
                        throw new SPIException(SPIBaseSource.cSPI, null, 0, string.Format("The database ({0}, {1}) does not appear to be a SureSync MFT database. ", DBConfigRec.SQLInstanceName, DBConfigRec.DatabaseName), SPIBase.EventSeverity.SPI_SEV_ERROR, SPIBase.EventCategory.SPI_CAT_CANCEL);
                    }

                    using (var Conn = new SqlConnection(DBProviderConnectionString))
                    {
                        Conn.Open();
                        // Counts user tables whose names do not start with "sys". Any such table
                        // marks the database as foreign; zero tables mean it is empty and can be
                        // initialised.
                        using (var Cmd = new SqlCommand("select count(*) from sys.Tables where type='U' and name not like 'sys%'", Conn))
                        {
                            if (Convert.ToInt32(Cmd.ExecuteScalar()) > 0)
                            {
                                // With no theme object available to show an alert, the check fails
                                // by throwing instead of re-prompting.
                                if (g_WPFThemes == null)
                                {
                                    throw new System.ApplicationException(string.Format("The database ({0}, {1}) does not appear to be a SureSync MFT database. ", DBConfigRec.SQLInstanceName, DBConfigRec.DatabaseName));
                                }
                                g_WPFThemes.DisplayAlert(string.Format("The database ({0}, {1}) does not appear to be a SureSync MFT database. ", DBConfigRec.SQLInstanceName, DBConfigRec.DatabaseName) +
                                    "You will be prompted to create a new database or open another existing database. ", null, null, System.Windows.WindowStartupLocation.CenterOwner);
                                Options |= ValidateDB_Options.ForcePrompt;
                                DBConfigRec = null;
                                goto OpenConfigAgain;
                            }
                        }
                    }

                    var DlgAgentCredentials = new AgentCredentialsWindow();
                    // When no parent was passed, the dialog is owned by the main window only if it
                    // is the application's single window and is visible.
                    if (ParentWindow == null && !SPIBaseSource.cSPI.NoUserInterface && Application.Current.Windows.Count == 1)
                    {
                        bool parentIsVisible = Application.Current.Windows[0].IsVisible;
                        if (parentIsVisible)
                        {
                            ParentWindow = Application.Current.MainWindow;
                        }
                    }
                    DlgAgentCredentials.Owner = ParentWindow;
                    string AgentAccount = "";
                    string AgentPass = "";
                    // FindByTimeNotYetValid is only the initial value of a reference argument;
                    // GetCredentials can replace it along with the account and match value.
                    X509FindType AgentCertFindType = X509FindType.FindByTimeNotYetValid;
                    string AgentCertMatchValue = "";
                    AgentPass = DlgAgentCredentials.GetCredentials(ref AgentAccount, ref AgentCertFindType, ref AgentCertMatchValue);

                    // Creates the MFT schema in the empty database, using the same SQL credentials
                    // as the test open plus the agent credentials just collected.
                    await CreateNewDatabaseAsync(DBConfigRec.SQLInstanceName, DBConfigRec.DatabaseName, "",
                        UserId, Password, DBConfigRec.FailoverPartner,
                        AgentAccount, AgentPass, AgentCertFindType, AgentCertMatchValue);
                    // Reset from the builder after the creation call, and the version is taken as
                    // current, so the upgrade chain below is skipped.
                    DBProviderConnectionString = BldSql.ConnectionString;
                    CurrentDbVersion = MftDb.CurrentMftDbVersion;
                }

                // Set from the configuration row before the repair and upgrade steps, then set
                // again after hub resolution below.
                _HubId = DBConfigRec.HubId;
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                {
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("HubId set to {0:n0}", _HubId), true, true);
                }

                // Only versions 74, 75 and 76 get this check, which looks for the
                // IX_RootGroupId_FileInstanceId index on dbo.FileStates.
                if (CurrentDbVersion == 74 || CurrentDbVersion == 75 || CurrentDbVersion == 76)
                {
                    using (var Wrapper = CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted, 0, false))
                    {
                        var Entities = Wrapper.MFTEntities;
                        var IndexCount = SqlQuery<int>(Entities, "SELECT COUNT(*) as index_count FROM sys.indexes WHERE object_id = OBJECT_ID('dbo.FileStates') AND name='IX_RootGroupId_FileInstanceId' ");
                        // Either no result row or a count of zero means the index is missing. The
                        // initialise script from the application folder is then run against the
                        // database.
                        if (IndexCount.Count == 0 || IndexCount[0] == 0)
                        {
                            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                            {
                                SPIBaseSource.cSPI.cSPILog.InsertMsg("Repairing DB by adding scripts. ", true, true);
                            }
                            var DBScriptFile = SPIBaseSource.cSPI.SPI_GetAppPath() + "DBInitialize.sql";
                            var DBScriptContents = File.ReadAllText(DBScriptFile);
                            await ExecuteSQLScriptAsync(DBScriptContents, Entities);
                        }
                    }
                }

                // Any version other than the current one goes through the upgrade chain.
                if (CurrentDbVersion != MftDb.CurrentMftDbVersion)
                {
                    // DBDateZero is the default if no upgrade time was ever stored, and it is also
                    // the value written back to release the lock.
                    DateTime UpgradeStart = SPIBase.DBDateZero;
                    UpgradeStart = ControlValueGet("UpgradeStartTime", UpgradeStart);
                    // With AcceptPriorVersion set, the upgrade lock is neither checked nor taken.
                    if ((Options & ValidateDB_Options.AcceptPriorVersion) == 0)
                    {
                        // A lock set within the last day blocks the open unless debug mode is on.
                        // For example, an upgrade started 3 hours ago refuses the open, while one
                        // started 30 hours ago counts as stale and is taken over.
                        if (UpgradeStart > DateTime.UtcNow.AddDays(-1) && !SPIBaseSource.cSPI.DebugMode)
                        {
                            throw new SPIException(SPIBaseSource.cSPI, InnerEx, 0, string.Format("The database ({0}, {1}) is being upgraded by another program and cannot be opened at this time. ", DBConfigRec.SQLInstanceName, DBConfigRec.DatabaseName) +
                                string.Format("The upgrade started {0:yyyy-MM-dd HH:mm:ss}. ", UpgradeStart.ToLocalTime()), SPIBase.EventSeverity.SPI_SEV_ERROR, SPIBase.EventCategory.SPI_CAT_NOT_AVAILABLE);
                        }
                        UpgradeStart = DateTime.UtcNow;
                        ControlValueSet("UpgradeStartTime", UpgradeStart);
                        CleanupUpgradeIfException = true;
                    }

                    // Each step runs only if the previous step reached its source version and the
                    // converter returned true. A converter returning false leaves the version
                    // unchanged, so every later step is skipped. For example, version 70 goes to
                    // 71, 72 and so on up to 78 when every converter succeeds.
                    if (CurrentDbVersion == 66 && ConvertDatabase66to67())
                    {
                        CurrentDbVersion = 67;
                    }
                    if (CurrentDbVersion == 67 && ConvertDatabase67to68())
                    {
                        CurrentDbVersion = 68;
                    }
                    if (CurrentDbVersion == 68 && ConvertDatabase68to69())
                    {
                        CurrentDbVersion = 69;
                    }
                    if (CurrentDbVersion == 69 && ConvertDatabase69to70())
                    {
                        CurrentDbVersion = 70;
                    }
                    if (CurrentDbVersion == 70 && ConvertDatabase70to71())
                    {
                        CurrentDbVersion = 71;
                    }
                    if (CurrentDbVersion == 71 && ConvertDatabase71to72())
                    {
                        CurrentDbVersion = 72;
                    }
                    if (CurrentDbVersion == 72 && ConvertDatabase72to73())
                    {
                        CurrentDbVersion = 73;
                    }
                    // At version 73 with AcceptPriorVersion, the method returns null at once. This
                    // skips the 74-and-later conversions, LastAccess stamping, hub setup, pruning
                    // and the MRU rebuild; the finally block still runs.
                    if (CurrentDbVersion == 73 && (Options & ValidateDB_Options.AcceptPriorVersion) != 0)
                    {
                        CurrentDbVersion = 74;
                        return ret;
                    }
                    if (CurrentDbVersion == 74 && ConvertDatabase74to75())
                    {
                        CurrentDbVersion = 75;
                    }
                    if (CurrentDbVersion == 75 && ConvertDatabase75to76())
                    {
                        CurrentDbVersion = 76;
                    }
                    if (CurrentDbVersion == 76 && ConvertDatabase76to77())
                    {
                        CurrentDbVersion = 77;
                    }
                    if (CurrentDbVersion == 77 && ConvertDatabase77to78())
                    {
                        CurrentDbVersion = 78;
                    }

                    // Still not at the current version, because a converter failed or no step
                    // matched the starting version.
                    if (CurrentDbVersion != MftDb.CurrentMftDbVersion)
                    {
                        if ((Options & ValidateDB_Options.PromptOnError) != 0)
                        {
                            g_WPFThemes.DisplayAlert("Your requested database is not at a compatible version level. You will be prompted to create a new database or open another existing database. ", null, null, System.Windows.WindowStartupLocation.CenterOwner);
                            // The lock on this database is released before another one is opened.
                            if (CleanupUpgradeIfException)
                            {
                                ControlValueSet("UpgradeStartTime", SPIBase.DBDateZero);
                            }
                            // Cleared so the finally block does not reset the lock again after a
                            // later pass opens another database.
                            CleanupUpgradeIfException = false;
                            Options |= ValidateDB_Options.ForcePrompt;
                            DBConfigRec = null;
                            goto OpenConfigAgain;
                        }
                        else
                        {
                            throw new SPIException(SPIBaseSource.cSPI, null, 0, string.Format("The database ({0}, {1}) is not at a compatible version level. ", DBConfigRec.SQLInstanceName, DBConfigRec.DatabaseName), SPIBase.EventSeverity.SPI_SEV_ERROR, SPIBase.EventCategory.SPI_CAT_CANCEL);
                        }
                    }
                }

                // Stamped so this configuration sorts first among the most recently used entries
                // and is kept by the one-year pruning below.
                DBConfigRec.LastAccess = DateTime.UtcNow;
                m_LastConfigOpened = DBConfigRec;

                // A non-zero DbId skips hub resolution and the first configuration save. Pruning
                // and the MRU rebuild still run.
                if (DbId != 0)
                {
                    goto SkipHubSetup;
                }

                // Hub resolution: with no server rows carrying a HubId, only the hub name is set,
                // to the local computer name. With one, that server is used. With several, the
                // server whose upper-case name equals the local machine's is chosen, otherwise the
                // first in the list.
                if (DBConfigRec.HubId == 0 || string.IsNullOrEmpty(DBConfigRec.HubName))
                {
                    using (var Wrapper = CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted, 0, false))
                    {
                        var HubServers = Wrapper.MFTEntities.Servers.Where(s => s.HubId != 0).Select(s => new { s.ServerName, s.HubId }).ToList();
                        if (HubServers.Count == 0)
                        {
                            DBConfigRec.HubName = MachineName.LocalMachine.ComputerName;
                        }
                        else if (HubServers.Count == 1)
                        {
                            DBConfigRec.HubName = HubServers[0].ServerName;
                            DBConfigRec.HubId = HubServers[0].HubId;
                        }
                        else
                        {
                            var LocalHub = HubServers.Where(h => h.ServerName.ToUpperInvariant() == MachineName.LocalMachine.ComputerNameUpper).FirstOrDefault();
                            if (LocalHub != null)
                            {
                                DBConfigRec.HubName = LocalHub.ServerName;
                                DBConfigRec.HubId = LocalHub.HubId;
                            }
                            else
                            {
                                DBConfigRec.HubName = HubServers[0].ServerName;
                                DBConfigRec.HubId = HubServers[0].HubId;
                            }
                        }
                    }
                }

                // Set again because the resolution above may have changed HubId on the
                // configuration row.
                _HubId = DBConfigRec.HubId;
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                {
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("HubId set to {0:n0}", _HubId), true, true);
                }

                using (var Wrapper = CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted, 0, false))
                {
                    var Entities = Wrapper.MFTEntities;
                    // AsNoTracking reads the hub record without change tracking; only the server
                    // record below may be changed and saved.
                    var HubRecord = Entities.HubControls.AsNoTracking().Where(h => h.HubId == HubId).FirstOrDefault();
                    // A missing hub or server record throws when there is no theme object;
                    // otherwise it only shows an alert and validation goes on.
                    if (HubRecord == null)
                    {
                        if (g_WPFThemes == null)
                        {
                            throw new System.ApplicationException(string.Format("Failed to find the HubControl record for HubId={0:n0}. ", HubId));
                        }
                        g_WPFThemes.DisplayAlert(string.Format("Failed to find the HubControl record for HubId={0:n0}. ", HubId), null, null, System.Windows.WindowStartupLocation.CenterOwner);
                    }
                    else
                    {
                        var ServerRecord = Entities.Servers.Where(s => s.ServerId == HubRecord.ServerId).FirstOrDefault();
                        if (ServerRecord == null)
                        {
                            if (g_WPFThemes == null)
                            {
                                throw new System.ApplicationException(string.Format("Failed to find the Server record for ServerId={0:n0} for HubId={1:n0}. ", HubRecord.ServerId, HubId));
                            }
                            g_WPFThemes.DisplayAlert(string.Format("Failed to find the Server record for ServerId={0:n0} for HubId={1:n0}. ", HubRecord.ServerId, HubId), null, null, System.Windows.WindowStartupLocation.CenterOwner);
                        }
                        else
                        {
                            _HubName = ServerRecord.ServerName;
                            // The server's HubId is rewritten to the resolved hub and saved, so
                            // the Servers table agrees with the configuration.
                            if (ServerRecord.HubId != HubId)
                            {
                                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                                {
                                    SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Changing HubId={0} to {1} for ServerId={2:n0}, {3}", ServerRecord.HubId, HubId, ServerRecord.ServerId, ServerRecord.ServerName), true, true);
                                }
                                ServerRecord.HubId = HubId;
                                await SaveChangesAsync(Entities);
                            }
                        }
                    }
                }

                // Persists the LastAccess and hub values set above to the configuration file.
                SaveMFTDbConfig();
            SkipHubSetup:;
                // A guard for the path through SkipHubSetup, which otherwise does not check the
                // connection string.
                if ((DBProviderConnectionString ?? string.Empty).Length == 0)
                {
                    throw new System.ApplicationException("You cannot access the database before setting DBProviderConnectionString.");
                }

                // Rows not opened for a year are deleted; the row just stamped is always kept. The
                // query is copied with ToList so that the rows can be deleted while looping. For
                // example, a row last accessed 13 months ago is removed.
                ExpireMRUDate = DateTime.UtcNow.AddYears(-1);
                foreach (var Row in MftDBDataSet.DBConfig.Where(m => m.LastAccess < ExpireMRUDate).ToList())
                {
                    Row.Delete();
                }
                // Saved again so the pruning is written even when the hub setup save above was
                // skipped.
                SaveMFTDbConfig();

                if (DbMRUList != null)
                {
                    // Rebuilds the list from the surviving configuration rows in descending
                    // LastAccess order.
                    var MRUList = MftDBDataSet.DBConfig.OrderByDescending(m => m.LastAccess).Select(m => new DbMRUItem
                    {
                        DatabaseName = m.DatabaseName,
                        DBConfigId = m.DBConfigId,
                        HubId = m.HubId,
                        HubName = m.HubName,
                        LastAccess = m.LastAccess,
                        Ordinal = 0,
                        Register1 = m.Register1,
                        Register2 = m.Register2,
                        SqlOnlyForHub = m.SqlOnlyForHub,
                        SQLInstanceName = m.SQLInstanceName
                    }).ToList();

                    DbMRUList.Clear();
                    // Ordinals are one-based in recency order; for example, three rows get
                    // ordinals 1, 2 and 3, with the newest as 1. Entries for the current hub get
                    // the hub name resolved from the Server record.
                    for (int i = 1; i <= MRUList.Count; i++)
                    {
                        var Mru = MRUList[i - 1];
                        if (Mru.HubId == HubId)
                        {
                            Mru.HubName = HubName;
                        }
                        Mru.Ordinal = i;
                        DbMRUList.Add(Mru);
                    }
                }
                DBConfigRec = null;
            }
            catch (SPIException ae)
            {
                // SPIExceptions raised on purpose, such as cancel, not-available and version
                // errors, are returned unchanged.
                ret = ae;
                goto FuncExit;
            }
            catch (System.Exception e)
            {
                // Any other exception is wrapped with the NOTICE severity and the SQL category.
                ret = new SPIException(SPIBaseSource.cSPI, true, e, 0, "Unable to open the MFT database. ", SPIBase.EventSeverity.SPI_SEV_NOTICE, SPIBase.EventCategory.SPI_CAT_SQL);
                goto FuncExit;
            }
            finally
            {
                // The upgrade lock is reset while the upgraded database is still the one open.
                if (CleanupUpgradeIfException)
                {
                    // This also runs after the early return and after a successful upgrade, so
                    // UpgradeStartTime goes back to DBDateZero whenever this call took the lock.
                    ControlValueSet("UpgradeStartTime", SPIBase.DBDateZero);
                }
                // On failure, the caller's connection string is put back and the failure is
                // written to the event log as an error.
                if (ret != null)
                {
                    DBProviderConnectionString = TempConnString;
                    using (var te = new SPIBaseW(SPIBaseSource.cSPI))
                    {
                        te.SPI_LogEvent(ret.ToString(), System.Diagnostics.EventLogEntryType.Error);
                    }
                }

                SPIBaseSource.cSPI.SPIExit(TraceId);
            }

        // Both catch blocks and the terminate check jump here after the finally block has run.
        FuncExit:;

            // Null means the database was opened and validated.
            return ret;
        }
    }
}
