/*
 * Prepares database access for the MFT library and keeps the list of recently used database
 * configurations. CreateMftEntitiesContext and CreateMftEntitiesWrapper build an Entity Framework
 * connection string once from DBProviderName and DBProviderConnectionString, cache it, and then
 * give each new context the default timeout, an optional deadlock priority and an optional
 * isolation level. The recent-database list is built on first read from the static MftDBDataSet,
 * which is loaded on demand. RemoveDbMRU deletes entries from that list and from the saved
 * configuration. Connection strings pass through DisplayableConnectionString before they are
 * logged, so credentials do not reach the log.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity.Core.EntityClient;
using System.IO;
using System.Linq;
using System.Threading;


using System.Collections.ObjectModel;

namespace MftDbLib
{
public partial class MftDb
{
    /// <summary>
    /// Masks the credentials in a connection string before it is logged. The search is
    /// case-insensitive, and "USER ID=" is tried before "UID=". If neither key is found, the input
    /// comes back without its password segment, with null returned as "".
    /// </summary>
    internal static string DisplayableConnectionString(string ConnectionString)
    {
        string Result = null;
        int pos;
        // A null input is treated as empty, so every later string call has a value to work on.
        ConnectionString = ConnectionString ?? "";
        // The password segment is taken out wherever it stands, so it never reaches the result.
        ConnectionString = System.Text.RegularExpressions.Regex.Replace(ConnectionString, @"(?i)(?<=^|;)\s*(PASSWORD|PWD)\s*=[^;]*;?", "");

        // Worked example: "Server=s;User ID=u;Password=p;Database=d" becomes "Server=s;User
        // ID=u;Database=d" after the regex, and "USER ID=" is found at index 9.
        pos = ConnectionString.ToUpperInvariant().IndexOf("USER ID=");
        if (pos < 0)
        {
            pos = ConnectionString.ToUpperInvariant().IndexOf("UID=");
            if (pos < 0)
                return ConnectionString;
        }
        // A position of 0 means the credential key opens the string, so no prefix is kept.
        if (pos > 0)
            Result = ConnectionString.Substring(0, pos);
        else
            Result = "";
        // For the example, Result is now "Server=s;(SQL credentials);".
        Result = Result + "(SQL credentials);";

        // The text is cut at the semicolon ending the user id segment; the password is already
        // gone.
        pos = ConnectionString.IndexOf(";", pos);
        // If no semicolon follows the user id, IndexOf returns -1 and the result ends at the
        // placeholder, dropping everything after the key. In the example the semicolon is at 18,
        // so "Database=d" is appended, giving "Server=s;(SQL credentials);Database=d".
        if (pos > 0)
        {
            pos++;
            // When the semicolon is the last character, there is nothing left to append.
            if (pos >= ConnectionString.Length) return Result;
            Result = Result + ConnectionString.Substring(pos);
        }
        return Result;
    }

    internal SPICryptoLib.SPICrypto cCrypto = new SPICryptoLib.SPICrypto(false);
    private SPIComConfigLib.SPIComConfig m_clsSPIComConfig = new SPIComConfigLib.SPIComConfig();
    /// <summary>
    /// Holds only for the exact provider invariant name, so any other provider string reads as
    /// false.
    /// </summary>
    private bool IsSQLServer
    {
        get
        {
            return DBProviderName == "System.Data.SqlClient";
        }
    }
    private MftDBConfig.DBConfigRow m_LastConfigOpened = null;
    /// <summary>
    /// Opens the compiled help file at a topic and reports any failure only through g_WPFThemes, so
    /// callers never see an exception. SPIExit runs in finally, so the trace entry is always
    /// closed.
    /// </summary>
    internal void DisplayHelpTopic(string HelpTopicId = "")
    {
        int dwTraceId = 0;
        try
        {
            dwTraceId = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".DisplayHelpTopic");
            // A null or empty topic falls back to topic "1".
            if (string.IsNullOrEmpty(HelpTopicId))
                HelpTopicId = "1";
            var helpCulture = Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName.ToLower();
            // For a culture such as fr-FR this looks for AppPath + "fr\MFT.fr.chm". If that file
            // is absent, it falls back to AppPath + "MFT.chm".
            var HelpPath = SPIBaseSource.AppPath + helpCulture + "\\MFT." + helpCulture + ".chm";
            if (!File.Exists(HelpPath))
                HelpPath = SPIBaseSource.AppPath + "MFT.chm";
            // This changes the working directory of the whole process to the help file's folder
            // before the help viewer opens.
            Environment.CurrentDirectory = SPIBaseSource.cSPI.SPI_GetDirFromPath(HelpPath, false);
            System.Windows.Forms.Help.ShowHelp(null, HelpPath, System.Windows.Forms.HelpNavigator.TopicId, HelpTopicId);
        }
        catch (Exception ex)
        {
            if (g_WPFThemes != null)
                g_WPFThemes.DebugNotify(ex);
        }
        finally
        {
            SPIBaseSource.cSPI.SPIExit(dwTraceId);
        }
    }
    private bool _IsHubService = false;
    public string DBProviderConnectionString
    {
        get
        {
            return _DBProviderConnectionString;
        }
        private set
        {
            // The raw value is stored and only the masked form is logged. The cached entity
            // connection string is not cleared here.
            _DBProviderConnectionString = value;
            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                SPIBaseSource.cSPI.cSPILog.InsertMsg("DBProviderConnectionString: " + DisplayableConnectionString(DBProviderConnectionString), true, true);
        }
    }
    public bool IsHubService
    {
        get
        {
            return _IsHubService;
        }
    }
    private ObservableCollection<DbMRUItem> _DbMRUList = null;
    public ObservableCollection<DbMRUItem> DbMRUList
    {
        get
        {
            // The list is built once and then cached. Rows added to MftDBDataSet later do not show
            // up in it unless _DbMRUList is reset.
            if (_DbMRUList == null)
            {
                // If the shared configuration dataset is still null, LoadMFTDbConfig is called
                // before the rows are read.
                if (MftDBDataSet == null)
                {
                    LoadMFTDbConfig();
                }
                List<DbMRUItem> DbMRUItemsWithOrdinal;
                // Convert to a list because ObservableCollection will not apply sort to the underlying data
                DbMRUItemsWithOrdinal = MftDBDataSet.DBConfig.OrderByDescending(m => m.LastAccess).Select(m => new DbMRUItem() {
                    DatabaseName = m.DatabaseName, DBConfigId = m.DBConfigId, HubId = m.HubId, HubName = m.HubName, LastAccess = m.LastAccess, Ordinal = 0, Register1 = m.Register1, Register2 = m.Register2, SqlOnlyForHub = m.SqlOnlyForHub, SQLInstanceName = m.SQLInstanceName}).ToList();
                // Ordinals are 1-based in order of most recent access. With three rows, the newest
                // gets 1 and the oldest gets 3.
                for (int i = 1; i <= DbMRUItemsWithOrdinal.Count; i++)
                    DbMRUItemsWithOrdinal[i - 1].Ordinal = i;
                _DbMRUList = new ObservableCollection<DbMRUItem>(DbMRUItemsWithOrdinal);
            }
            return _DbMRUList;
        }
    }

    /// <summary>
    /// Removes an entry from the observable list and deletes the matching saved configuration row,
    /// then persists the change. Errors are attached through SPI_AssertErrAttach and rethrown.
    /// </summary>
    public void RemoveDbMRU(DbMRUItem MRUItemToDelete)
    {
        int dwTraceId = 0;
        try
        {
            dwTraceId = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".RemoveDbMRU");
            // Reading DbMRUList first means the list, and the dataset behind it, are loaded before
            // MftDBDataSet is queried on the next line.
            DbMRUList.Remove(MRUItemToDelete);
            // Database and instance names are compared case-insensitively, and only the first
            // match is deleted.
            MftDBConfig.DBConfigRow tDBConfigToDelete = MftDBDataSet.DBConfig.Where(m => m.DatabaseName.ToUpperInvariant() == MRUItemToDelete.DatabaseName.ToUpperInvariant() && m.SQLInstanceName.ToUpperInvariant() == MRUItemToDelete.SQLInstanceName.ToUpperInvariant()).FirstOrDefault();
            // When no row matches, nothing is saved or logged. The item has still been removed
            // from the in-memory list.
            if (tDBConfigToDelete != null)
            {
                tDBConfigToDelete.Delete();
                SaveMFTDbConfig();
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg("Removed MRU for " + MRUItemToDelete.SQLInstanceName + ", Database=" + MRUItemToDelete.DatabaseName, true, true);
            }
        }
        catch (Exception ex)
        {
            SPIBaseSource.SPI_AssertErrAttach(ex);
            throw;
        }
        finally
        {
            SPIBaseSource.cSPI.SPIExit(dwTraceId);
        }
    }

    internal static SPIWPFLib.WPFTheme g_WPFThemes { get; set; }
    /// <summary>
    /// This field is static, so every MftDb instance shares one configuration dataset.
    /// </summary>
    internal static MftDBConfig MftDBDataSet;
    private string _EntityConnectionString = null;
    internal int DbId { get; set; } = 0;
    private string _MftDBConfigFolder;

    /// <summary>
    /// Creates a database entities context with the specified isolation level (default: ReadCommitted)
    /// When Should you use isolation levels and when options? The goal of the MFT is to improve the reliability of a transfer
    /// which entails several steps that each may delete records (e.g. delete a Secure Transport when Generating a File).
    /// An alternative to locking would be to generate the file first and then moving the Secure Transport to the destination.
    /// Since generation could take a while, it's safer to use the default ReadCommitted.
    /// Another way to manage concurrency would be with a concurrency token on the tables that are involved in the transfer
    ///     </summary>
    public MftEntities CreateMftEntitiesContext(IsolationLevel IsolationLevel = IsolationLevel.ReadCommitted, int DeadlockPriority = 0, bool SuspendExecutionStrategy = false)
    {
        // Each call returns a new context, and the caller owns it. Only the connection string is
        // cached between calls.
        MftEntities EntitiesContext = default;
        // The entity connection string is built on first use and reused afterwards. It requires
        // DBProviderConnectionString and DBProviderName to be set first, or an
        // ApplicationException is thrown.
        if ((_EntityConnectionString ?? "") == "")
        {
            if ((DBProviderConnectionString ?? "") == "")
                throw new ApplicationException("You cannot access the database before setting DBProviderConnectionString.");
            if ((DBProviderName ?? "") == "")
                throw new ApplicationException("You cannot access the database before setting DBProviderName.");
            var EntityConnectionBuilder = new EntityConnectionStringBuilder();
            // The metadata points to the conceptual, storage and mapping models embedded as
            // resources in loaded assemblies.
            EntityConnectionBuilder.Metadata = @"res://*/MftDbModel.csdl|res://*/MftDbModel.ssdl|res://*/MftDbModel.msl";
            EntityConnectionBuilder.Provider = DBProviderName;
            EntityConnectionBuilder.ProviderConnectionString = DBProviderConnectionString;
            _EntityConnectionString = EntityConnectionBuilder.ConnectionString;
        }

        EntitiesContext = new MftEntities(_EntityConnectionString);

        // Add trace if SQLMftEntitiesContext detail level is entered
        if (SPIBaseSource.cSPI.cSPILog.LogIsActive && (SPIBaseSource.cSPI.cSPILog.DetailLevel & 65536) != 0)
            EntitiesContext.Database.Log = TraceDBLog;
        EntitiesContext.Database.CommandTimeout = DefaultTimeout;

        // A priority of 0 sends no command. ReadCommitted is skipped below because it is the
        // requested default.
        if (DeadlockPriority != 0)
            SetDeadlockPriority(DeadlockPriority, EntitiesContext);
        if (IsolationLevel != IsolationLevel.ReadCommitted)
            SetIsolationLevel(IsolationLevel, EntitiesContext);

        // This sets a static flag, so it applies to all contexts created afterwards, not only to
        // this one.
        SPIEntityHelperLib.SPIEntityConfiguration.SuspendExecutionStrategy = SuspendExecutionStrategy;

        if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
            SPIBaseSource.cSPI.cSPILog.InsertMsg("Created MFTEntitiesContext. DbId=" + DbId.ToString("n0") + ", DefaultTimeout=" + DefaultTimeout.ToString("n0") + ", DeadlockPriority=" + DeadlockPriority.ToString("n0") + ", SuspendExecutionStrategy=" + SuspendExecutionStrategy + ", IsolationLevel=" + IsolationLevel, true, true);
        return EntitiesContext;
    }

    /// <summary>
    /// Follows the same steps as CreateMftEntitiesContext but returns the context inside an
    /// MFTEntitiesWrapper. The log line also reports the wrapper's count of active contexts.
    /// </summary>
    public MFTEntitiesWrapper CreateMftEntitiesWrapper(IsolationLevel IsolationLevel = IsolationLevel.ReadCommitted, int DeadlockPriority = 0, bool SuspendExecutionStrategy = false)
    {
        MFTEntitiesWrapper ew = default;
        // This uses the same cached string as CreateMftEntitiesContext, so whichever method runs
        // first builds it for both.
        if ((_EntityConnectionString ?? "") == "")
        {
            if ((DBProviderConnectionString ?? "") == "")
                throw new ApplicationException("You cannot access the database before setting DBProviderConnectionString.");
            if ((DBProviderName ?? "") == "")
                throw new ApplicationException("You cannot access the database before setting DBProviderName.");
            var EntityConnectionBuilder = new EntityConnectionStringBuilder();
            EntityConnectionBuilder.Metadata = @"res://*/MftDbModel.csdl|res://*/MftDbModel.ssdl|res://*/MftDbModel.msl";
            EntityConnectionBuilder.Provider = DBProviderName;
            EntityConnectionBuilder.ProviderConnectionString = DBProviderConnectionString;
            _EntityConnectionString = EntityConnectionBuilder.ConnectionString;
        }

        ew = new MFTEntitiesWrapper(_EntityConnectionString);

        // Add trace if SQLMftEntitiesContext detail level is entered
        if (SPIBaseSource.cSPI.cSPILog.LogIsActive && (SPIBaseSource.cSPI.cSPILog.DetailLevel & 65536) != 0)
            ew.MFTEntities.Database.Log = TraceDBLog;
        ew.MFTEntities.Database.CommandTimeout = DefaultTimeout;

        if (DeadlockPriority != 0)
            SetDeadlockPriority(DeadlockPriority, ew.MFTEntities);
        if (IsolationLevel != IsolationLevel.ReadCommitted)
            SetIsolationLevel(IsolationLevel, ew.MFTEntities);

        SPIEntityHelperLib.SPIEntityConfiguration.SuspendExecutionStrategy = SuspendExecutionStrategy;

        if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
            SPIBaseSource.cSPI.cSPILog.InsertMsg("DbId=" + DbId.ToString("n0") + ", NumActiveContexts=" + MFTEntitiesWrapper.NumActiveContexts.ToString("n0") + ", DefaultTimeout=" + DefaultTimeout.ToString("n0") + ", DeadlockPriority=" + DeadlockPriority.ToString("n0") + ", SuspendExecutionStrategy=" + SuspendExecutionStrategy + ", IsolationLevel=" + IsolationLevel, true, true);
        return ew;
    }

    /// <summary>
    /// Sends the value as a T-SQL SET DEADLOCK_PRIORITY statement on the given context through
    /// ExecuteSqlCommand. For example, -5 becomes "SET DEADLOCK_PRIORITY -5".
    /// </summary>
    public void SetDeadlockPriority(int DeadlockPriority, MftEntities EntitiesContext)
    {
        ExecuteSqlCommand(EntitiesContext, "SET DEADLOCK_PRIORITY " + DeadlockPriority.ToString());
    }

    /// <summary>
    /// Maps five System.Data isolation levels to their T-SQL SET TRANSACTION ISOLATION LEVEL
    /// statements and runs them on the context.
    /// </summary>
    public void SetIsolationLevel(IsolationLevel IsolationLevel, MftEntities EntitiesContext)
    {
        switch (IsolationLevel)
        {
            case System.Data.IsolationLevel.ReadCommitted:
                {
                    ExecuteSqlCommand(EntitiesContext, "SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
                    break;
                }

            case System.Data.IsolationLevel.ReadUncommitted:
                {
                    ExecuteSqlCommand(EntitiesContext, "SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
                    break;
                }

            case System.Data.IsolationLevel.RepeatableRead:
                {
                    ExecuteSqlCommand(EntitiesContext, "SET TRANSACTION ISOLATION LEVEL REPEATABLE READ");
                    break;
                }

            case System.Data.IsolationLevel.Serializable:
                {
                    ExecuteSqlCommand(EntitiesContext, "SET TRANSACTION ISOLATION LEVEL SERIALIZABLE");
                    break;
                }

            case System.Data.IsolationLevel.Snapshot:
                {
                    ExecuteSqlCommand(EntitiesContext, "SET TRANSACTION ISOLATION LEVEL SNAPSHOT");
                    break;
                }

            // Levels without a T-SQL mapping, such as Chaos or Unspecified, send no command. They
            // are only logged when logging is active.
            default:
                {
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        SPIBaseSource.cSPI.cSPILog.InsertMsg("IsolationLevel=" + IsolationLevel + " is unsupported. ", true, true);
                    break;
                }
        }
    }

    public short HubId
    {
        get
        {
            return _HubId;
        }
    }
    public string HubName
    {
        get
        {
            return _HubName;
        }
    }
    public Guid DBGuid
    {
        get
        {
            // The value is read from the control value "DatabaseGuid" on first access, with the
            // empty Guid passed as the fallback. If the stored value is also empty, it is read
            // again on every access.
            if (_DBGuid.Equals(Guid.Empty))
                _DBGuid = ControlValueGet("DatabaseGuid", _DBGuid);
            return _DBGuid;
        }
    }
}
}
