/*
 * Modal WPF dialog that lets the user pick a recently used database or type a SQL Server instance,
 * database and optional failover partner to open, create or initialize one, then finds or builds
 * the matching DBConfig row and hands it back. OpenOrCreateDatabase stores the MftDb owner, binds
 * the window to itself and blocks in ShowDialog. The button handlers set the mode flags
 * m_CreatingDB and m_InitDb, which EnableControls and cmdContinue_Click read. cmdCredentials_Click
 * fills the Register and certificate fields, UpdateConfigRecord copies them into the row, and
 * closing the window returns control to OpenOrCreateDatabase. The Busy properties feed a busy
 * overlay through PropertyChanged, and a one-second timer refreshes its elapsed text.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Collections.ObjectModel;
using System.Security.Cryptography.X509Certificates;
using System.Timers;

using static SPIBaseSource;
using SPICryptoLib;
using LandaRia;
using SPIStdBaseWLib;
using SPIWPFLib;

namespace MftDbLib
{
   /// <summary>
   /// Interaction logic for OpenDatabase.xaml
   /// </summary>
   public partial class OpenDatabase : Window, INotifyPropertyChanged
   {
      private const string ModuleName = nameof(OpenDatabase);
      /// <summary>
      /// Owner supplied by OpenOrCreateDatabase and null until then; the MRU list, help, database
      /// creation, entity access and config saving all go through it.
      /// </summary>
      private MftDb m_MftDb = null;
      /// <summary>
      /// Row handed back to the caller of OpenOrCreateDatabase; null means nothing was chosen. It
      /// is set by a list selection, by Continue and by UpdateConfigRecord, and cleared by Cancel.
      /// </summary>
      private MftDBConfig.DBConfigRow m_ConfigToReturn = null;
      /// <summary>
      /// Create mode, set only by cmdCreate_Click; it adds the path panel and the .mdf rule. The
      /// shown handlers never leave both this flag and m_InitDb true at once.
      /// </summary>
      private bool m_CreatingDB = false;
      /// <summary>
      /// Initialize mode, set only by cmdInit_Click; like create mode it needs credentials, but it
      /// sends an empty path to CreateNewDatabaseAsync.
      /// </summary>
      private bool m_InitDb = false;
      /// <summary>
      /// Filled together with m_Register2 only when the CredentialsWindow returns a non-empty
      /// Register1. Every mode switch clears both. Whether this one is empty decides if create or
      /// init may run and if a row's credential and certificate fields get overwritten.
      /// </summary>
      private string m_Register1 = "";
      private string m_Register2 = "";
      /// <summary>
      /// Set to null before the CredentialsWindow opens and filled by it through a ref argument. It
      /// is handed back to the caller and translated into the SQL user value for database creation.
      /// </summary>
      private string m_Register4 = "";
      /// <summary>
      /// Certificate search criteria. cmdCredentials_Click loads them from a matching row and lets
      /// the CredentialsWindow change them, and UpdateConfigRecord writes them to the row only when
      /// m_Register1 is set.
      /// </summary>
      private X509FindType m_CertFindType = X509FindType.FindByTimeExpired;
      private string m_CertMatchValue = "";
      /// <summary> may be null. </summary>
      private string m_DBAccount = null;
      /// <summary>
      /// true means database should be used only by associated MFT hub
      /// </summary>
      private bool m_SqlOnlyForHub = false;

      /// <summary>
      /// Raised for every bindable property here, since OpenOrCreateDatabase makes the window its
      /// own DataContext.
      /// </summary>
      public event PropertyChangedEventHandler PropertyChanged;

      internal OpenDatabase()
      {
         // Assigning through the m_BusyElapsedTimer property also attaches the Elapsed handler.
         // The 1000 ms timer stays disabled until BusyTaskMessage turns non-empty.
         m_BusyElapsedTimer = new System.Timers.Timer( 1000 );
         InitializeComponent();
         MftDb.g_WPFThemes.SetWindowToTheme( this );
         MftDb.g_WPFThemes.SetPanelToTheme( panelOptions );
         // Runs after InitializeComponent because it wires events on the named controls that call
         // creates.
         SubscribeToEvents();
      }

      /// <summary>
      /// Shows the dialog and returns the database configuration that was selected or configured.
      /// </summary>
      /// <returns>MftDBConfig.DBConfigRow</returns>
      internal MftDBConfig.DBConfigRow OpenOrCreateDatabase( ref string DBAccount, ref string Register4, MftDb MftDb )
      {
         int RoutineIdx = 0;
         MftDBConfig.DBConfigRow ConfigRow = null;

         try
         {
            RoutineIdx = cSPI.SPIEnter( "OpenDatabase.OpenOrCreateDatabase", SPIBase.EnterExitTraceLevels.Minor );
            // m_MftDb must be set before DataContext, because binding DbMRUList reads m_MftDb at
            // once.
            m_MftDb = MftDb;
            DataContext = this;
            // Blocks until a handler calls Close or sets DialogResult; all the work of the dialog
            // happens in the event handlers during this call.
            ShowDialog();
            // Null when the user cancelled or closed the window without a selection.
            ConfigRow = m_ConfigToReturn;
            // Both ref arguments are overwritten on every normal return, even with null, so the
            // caller loses whatever values it passed in.
            DBAccount = m_DBAccount;
            Register4 = m_Register4;
         }
         catch( System.Exception exc )
         {
            // The exception is reported and not rethrown, so the method returns null unless the
            // failure came after the row was read.
            MftDb.g_WPFThemes.DebugNotify( exc, this );
         }
         finally
         {
            cSPI.SPIExit( RoutineIdx );
         }
         return ConfigRow;
      }

      #region properties

      /// <summary>
      /// Returns list of recently opened databases for binding to a UI.
      /// </summary>
      public ObservableCollection<DbMRUItem> DbMRUList
      {
         // Dereferences m_MftDb directly, so it must not be evaluated before OpenOrCreateDatabase
         // assigns the owner.
         get { return m_MftDb.DbMRUList; }
      }

      /// <summary>
      /// When starting a new task ex. Setting timedevent (such as setting a property), Set to a unique message for that phase of work.
      /// If the new message is different, then the BusyIndicator.IsBusy state is toggled.
      /// </summary>
      public string BusyTaskMessage
      {
         get { return m_BusyTaskMessage; }
         set
         {
            // Setting the same text again does nothing: no log entry, no notification.
            if( value != m_BusyTaskMessage )
            {
               m_BusyTaskMessage = value;
               if( cSPI.cSPILog.LogIsActive )
               {
                  cSPI.cSPILog.InsertMsg( "BusyTaskMessage=" + m_BusyTaskMessage, checkForDups: true, guardInsert: true );
               }
               // Null and empty both mean idle, so "" and null are treated alike.
               bool IsBusy = ( m_BusyTaskMessage ?? string.Empty ).Length > 0;
               // The overlay, timer and start time change only when the busy state flips. Going
               // from "" to "Creating..." starts the timer and resets the start time. Going from
               // "Creating..." to "Initializing..." keeps both and only updates the text. Going
               // back to "" stops the timer and clears both progress texts.
               if( IsBusy != BusyIndicator.IsBusy ) // then this is a new phase of work
               {
                  // so clear the progress
                  BusyProgressMessage = "";
                  if( IsBusy )
                  {
                     // Feeds BusyElapsedMessage, which measures from this UTC instant.
                     m_BusyStartTime = DateTime.UtcNow;
                     m_BusyElapsedTimer.Enabled = true;
                  }
                  else
                  {
                     m_BusyElapsedTimer.Enabled = false; // stop the timer, in case it was running
                     BusyProgressMessage = "";
                     BusyProgressNoWrap = "";
                  }
                  // Touches a control directly, so this setter must run on the UI thread; the
                  // shown callers are UI event handlers.
                  BusyIndicator.IsBusy = IsBusy;
               }
               // Unlike the progress setters, this notification is raised on the calling thread
               // with no Dispatcher check.
               PropertyChanged?.Invoke(this, new PropertyChangedEventArgs( nameof(BusyTaskMessage) ) );
            }
         }
      }
      private string m_BusyTaskMessage = "";

      /// <summary>
      /// Set to Text to view while something is busy.
      /// </summary>
      public string BusyProgressMessage
      {
         get { return m_BusyProgressMessage; }
         set
         {
            if( m_BusyProgressMessage != value )
            {
               if( cSPI.cSPILog.LogIsActive )
               {
                  // Only non-empty values are logged, so clearing the text adds no log entries.
                  if( (value ?? string.Empty).Length > 0 )
                  {
                     cSPI.cSPILog.InsertMsg( "BusyProgressMessage=" + value, checkForDups: true, guardInsert: true );
                  }
               }
               m_BusyProgressMessage = value;
               // On the UI thread the event is raised directly. From any other thread
               // Dispatcher.Invoke marshals it and blocks the caller until the handlers have run.
               if (Dispatcher.CheckAccess())
               {
                  PropertyChanged?.Invoke(this, new PropertyChangedEventArgs( nameof(BusyProgressMessage) ) );
               }
               else
               {
                  Dispatcher.Invoke( () =>
                  {
                     PropertyChanged.Invoke( this, new PropertyChangedEventArgs( nameof(BusyProgressMessage) ) );
                  } ); // invoke on UI thread
               }
            }
         }
      }
      private string m_BusyProgressMessage = "";

      /// <summary>
      /// Set to Text to view while something is busy.
      /// Doesn't wrap long strings. Useful for showing path to a file.
      /// </summary>
      public string BusyProgressNoWrap
      {
         get { return m_BusyProgressNoWrap; }
         set
         {
            if( m_BusyProgressNoWrap != value )
            {
               if( cSPI.cSPILog.LogIsActive )
               {
                  if( (value ?? string.Empty).Length > 0 )
                  {
                     cSPI.cSPILog.InsertMsg( "BusyProgressNoWrap=" + value, checkForDups: true, guardInsert: true );
                  }
               }
               // Follows the same log-then-marshal pattern as BusyProgressMessage; only the
               // property name differs.
               m_BusyProgressNoWrap = value;
               if( Dispatcher.CheckAccess() )
               {
                  PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( nameof( BusyProgressNoWrap ) ) );
               }
               else
               {
                  Dispatcher.Invoke( () =>
                  {
                     PropertyChanged.Invoke( this, new PropertyChangedEventArgs( nameof( BusyProgressNoWrap ) ) );
                  } ); // invoke on UI thread
               }
            }
         }
      }
      private string m_BusyProgressNoWrap = "";

      /// <summary>
      /// If Visible, allows the user to cancel the busy task. Use this to control the cancel button visibility.
      /// </summary>
      public Visibility BusyCancelVisibility
      {
         get { return m_BusyCancelVisibility; }
         set
         {
            // Every assignment clears the cancel request, even when the visibility value does not
            // change.
            m_BusyCancelRequested = false;
            UpdateBusyCancelVisibility( value );
         }
      }
      private Visibility m_BusyCancelVisibility = Visibility.Collapsed;
      /// <summary>
      /// Delegate type needed by the Dispatcher.Invoke overload that takes a priority, a delegate
      /// and one argument.
      /// </summary>
      private delegate void SetBusyCancelVisibilityDelegate( Visibility value );

      private void UpdateBusyCancelVisibility( Visibility value )
      {
         // Blocks until SetBusyCancelVisibility has run on the UI thread, so the setter can be
         // called from any thread.
         this.Dispatcher.Invoke( System.Windows.Threading.DispatcherPriority.Normal,
            new SetBusyCancelVisibilityDelegate( SetBusyCancelVisibility ), value );
      }

      private void SetBusyCancelVisibility( Visibility value )
      {
         m_BusyCancelVisibility = value;
         PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( nameof( BusyCancelVisibility ) ) );
      }

      /// <summary>
      /// true if the user has requested the current busy task be canceled. 
      /// Unless the cancel button is made visible, the user has no way to set this property to true.
      /// </summary>
      public bool BusyCancelRequested
      {
         // Read-only from outside. It is cleared by BusyCancelVisibility and at the start of
         // Continue, set true when Continue fails, and UpdateConfigRecord returns early while it
         // is true.
         get { return m_BusyCancelRequested; }
      }
      private bool m_BusyCancelRequested = false;
      /// <summary>
      /// SPIBase.DBDateZero serves as the "never started" marker that BusyElapsedMessage tests.
      /// </summary>
      private DateTime m_BusyStartTime = SPIBase.DBDateZero;

      /// <summary>
      /// Returns Elapsed nn:nn:nn
      /// </summary>
      public string BusyElapsedMessage
      {
         get
         {
            // Yields an empty string until a busy phase has started; after that it formats the
            // time since m_BusyStartTime through SPIBase.RoundSeconds.
            return m_BusyStartTime > SPIBase.DBDateZero ? $"Elapsed {SPIBase.RoundSeconds( DateTime.UtcNow - m_BusyStartTime, 1 )}" : "";
         }
      }
      #endregion

      #region busy timer

      /// <summary>
      /// Refreshes the elapsed busy message every second while enabled.
      /// </summary>
      private System.Timers.Timer m_BusyElapsedTimer
      {
         get { return _m_BusyElapsedTimer; }
         // Detaches the handler from the old timer before attaching it to the new one, so a
         // replaced timer can no longer raise the event.
         set
         {
            if( _m_BusyElapsedTimer != null )
            {
               _m_BusyElapsedTimer.Elapsed -= new System.Timers.ElapsedEventHandler( m_BusyElapsedTimer_Elapsed );  // remove old handler
            }
            _m_BusyElapsedTimer = value;
            if( value != null )
            {
               _m_BusyElapsedTimer.Elapsed += new System.Timers.ElapsedEventHandler( m_BusyElapsedTimer_Elapsed );  // add new handler
            }
         }
      }
      private System.Timers.Timer _m_BusyElapsedTimer;

      /// <summary>
      /// With no SynchronizingObject set, System.Timers.Timer raises Elapsed on a thread-pool
      /// thread, so this notification does not go through the Dispatcher.
      /// </summary>
      private void m_BusyElapsedTimer_Elapsed( object sender, ElapsedEventArgs e )
      {
         PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( nameof( BusyElapsedMessage ) ) );
      }
      #endregion

      #region private routines

      /// <summary>
      /// Continue is enabled only when the database and server names are non-blank after trimming
      /// spaces, and in create mode only when the path also ends in ".mdf" ignoring case. For
      /// example, a server of "   " trims to empty and disables it, while "D:\Data\Hub.MDF" passes
      /// the path rule. Trim removes only spaces, not tabs.
      /// </summary>
      private void EnableControls()
      {
         cmdContinue.IsEnabled = ( txtDbName.Text ?? string.Empty ).Trim( ' ' ).Length > 0 &&
            ( txtServerName.Text ?? string.Empty ).Trim( ' ' ).Length > 0 &&
            ( m_CreatingDB ? ( txtDBPath.Text ?? string.Empty ).Trim( ' ' ).ToLower().EndsWith( ".mdf" ) : true );
         // The path entry panel appears only in create mode.
         if( m_CreatingDB )
         {
            panelCreate.Visibility = Visibility.Visible;
         }
         else
         {
            panelCreate.Visibility = Visibility.Collapsed;
         }
      }

      private void CmdHelp_Executed( object sender, ExecutedRoutedEventArgs e )
      {
         m_MftDb.DisplayHelpTopic( "1" );
      }

      #endregion

      #region ui events

      // if adding any events, also add them to SubscribeToEvents()

      private bool EventsSubscribed = false;
      /// <summary>
      /// The flag keeps a second call from attaching every handler twice.
      /// </summary>
      private void SubscribeToEvents()
      {
         if( EventsSubscribed ) return;
         EventsSubscribed = true;
         cmdCreate.Click += new System.Windows.RoutedEventHandler( cmdCreate_Click );
         cmdInit.Click += new System.Windows.RoutedEventHandler( cmdInit_Click);
         cmdCancel.Click += new System.Windows.RoutedEventHandler( cmdCancel_Click );
         // Both cancel buttons end the dialog the same way.
         cmdCancelOpt.Click += new System.Windows.RoutedEventHandler( cmdCancel_Click );
         cmdBack.Click += new System.Windows.RoutedEventHandler( cmdBack_Click );
         Loaded += new RoutedEventHandler( OpenDatabase_Loaded );
         comboDatabases.SelectionChanged += new SelectionChangedEventHandler( comboDatabases_SelectionChanged );
         cmdOpenOther.Click += new RoutedEventHandler( cmdOpenOther_Click );
         cmdContinue.Click += new RoutedEventHandler( cmdContinue_Click );
         // Four text boxes share one handler that re-runs EnableControls. The failover box takes
         // part even though its text does not affect the enable rule.
         txtDbName.TextChanged += new TextChangedEventHandler( txtDbName_TextChanged );
         txtDBPath.TextChanged += new TextChangedEventHandler( txtDbName_TextChanged );
         txtServerName.TextChanged += new TextChangedEventHandler( txtDbName_TextChanged );
         txtFailServerName.TextChanged += new TextChangedEventHandler( txtDbName_TextChanged );
         cmdCredentials.Click += new RoutedEventHandler( cmdCredentials_Click );
         SizeChanged += new SizeChangedEventHandler( OpenDatabase_SizeChanged );
         cmdRemove.Click += new RoutedEventHandler( cmdRemove_Click );
      }

      /// <summary>
      /// Switches to the entry panel in create mode. It clears the text fields and
      /// m_Register1/m_Register2 so credentials chosen earlier are not reused; m_Register4,
      /// m_DBAccount and the certificate fields keep their values.
      /// </summary>
      private void cmdCreate_Click( object sender, RoutedEventArgs e )
      {
         int RoutineIdx = 0;

         try
         {
            RoutineIdx = cSPI.SPIEnter( "OpenDatabase.cmdCreate_Click", SPIBase.EnterExitTraceLevels.Minor );
            // Set before the text boxes are cleared, so any TextChanged-driven EnableControls
            // already sees create mode.
            m_CreatingDB = true;
            m_InitDb = false;
            txtDbName.Text = "";
            txtDBPath.Text = "";
            txtServerName.Text = "";
            txtFailServerName.Text = "";
            m_Register1 = "";
            m_Register2 = "";
            panelSelectList.Visibility = Visibility.Collapsed;
            panelOpen.Visibility = Visibility.Visible;
            txtServerName.Focus();
            // Still needed when the boxes were already empty, because then no TextChanged fires
            // and panelCreate would not follow the new mode.
            EnableControls();
         }
         catch( System.Exception exc )
         {
            MftDb.g_WPFThemes.DebugNotify( exc, this );
         }
         finally
         {
            cSPI.SPIExit( RoutineIdx );
         }
      }

      /// <summary>
      /// Same reset as cmdCreate_Click, but in initialize mode, so the path panel stays hidden.
      /// </summary>
      private void cmdInit_Click( object sender, RoutedEventArgs e )
      {
         int RoutineIdx = 0;

         try
         {
            RoutineIdx = cSPI.SPIEnter( "OpenDatabase.cmdInit_Click", SPIBase.EnterExitTraceLevels.Minor );
            m_CreatingDB = false;
            m_InitDb = true;
            txtDbName.Text = "";
            txtDBPath.Text = "";
            txtServerName.Text = "";
            txtFailServerName.Text = "";
            m_Register1 = "";
            m_Register2 = "";
            panelSelectList.Visibility = Visibility.Collapsed;
            panelOpen.Visibility = Visibility.Visible;
            txtServerName.Focus();
            EnableControls();
         }
         catch( System.Exception exc )
         {
            MftDb.g_WPFThemes.DebugNotify( exc, this );
         }
         finally
         {
            cSPI.SPIExit( RoutineIdx );
         }
      }

      private void cmdCancel_Click( object sender, RoutedEventArgs e )
      {
         int RoutineIdx = 0;

         try
         {
            RoutineIdx = cSPI.SPIEnter( "OpenDatabase.Cancel_Click", SPIBase.EnterExitTraceLevels.Minor );
            // Nulling the row makes OpenOrCreateDatabase return null even if a row had been chosen
            // or built earlier.
            m_ConfigToReturn = null;
            DialogResult = false;
            Close();
         }
         catch( System.Exception exc )
         {
            MftDb.g_WPFThemes.DebugNotify( exc, this );
         }
         finally
         {
            cSPI.SPIExit( RoutineIdx );
         }
      }

      /// <summary>
      /// Returns to the list view and leaves plain open mode. The typed text stays in place, but
      /// any credentials chosen are dropped.
      /// </summary>
      private void cmdBack_Click( object sender, RoutedEventArgs e )
      {
         int RoutineIdx = 0;

         try
         {
            RoutineIdx = cSPI.SPIEnter( "OpenDatabase.cmdBack_Click", SPIBase.EnterExitTraceLevels.Minor );
            m_Register1 = "";
            m_Register2 = "";
            panelSelectList.Visibility = Visibility.Visible;
            panelOpen.Visibility = Visibility.Collapsed;
            m_CreatingDB = false;
            m_InitDb = false;
            comboDatabases.Focus();
         }
         catch( System.Exception exc )
         {
            MftDb.g_WPFThemes.DebugNotify( exc, this );
         }
         finally
         {
            cSPI.SPIExit( RoutineIdx );
         }
      }

      /// <summary>
      /// Every load starts on the list panel in plain open mode, whatever state the fields were in.
      /// </summary>
      private void OpenDatabase_Loaded( object sender, RoutedEventArgs e )
      {
         int RoutineIdx = 0;

         try
         {
            RoutineIdx = cSPI.SPIEnter( "OpenDatabase.OpenDatabase_Loaded", SPIBase.EnterExitTraceLevels.Minor );
            MftDb.g_WPFThemes.SetWindowToTheme( this );
            panelSelectList.Visibility = Visibility.Visible;
            panelOpen.Visibility = Visibility.Collapsed;
            m_CreatingDB = false;
            m_InitDb = false;
            comboDatabases.Focus();
            // The busy border takes 80% of the window width; a 600-pixel window gives 480.
            // OpenDatabase_SizeChanged keeps this ratio.
            borderBusy.Width = ActualWidth * 0.8;
         }
         catch( System.Exception exc )
         {
            // Passes null instead of this as the second argument, unlike the other handlers.
            MftDb.g_WPFThemes.DebugNotify( exc, null );
         }
         finally
         {
            cSPI.SPIExit( RoutineIdx );
         }
      }

      private void comboDatabases_SelectionChanged( object sender, SelectionChangedEventArgs e )
      {
         int RoutineIdx = 0;

         try
         {
            RoutineIdx = cSPI.SPIEnter( "OpenDatabase.comboDatabases_SelectionChanged", SPIBase.EnterExitTraceLevels.Minor );
            if( comboDatabases.SelectedIndex == -1 )
               return;  // at shutdown it sets this to -1.
            // The cast expects items from the bound DbMRUList. The lookup compares ignoring case:
            // it first wants a row for this server and database whose HubName is this computer,
            // then accepts the same server and database under any hub.
            DbMRUItem SelectedDB = (DbMRUItem)comboDatabases.SelectedItem; // get selected item

            // first search for the database in ours with our hostname to verify the account and register4 for this host
            MftDBConfig.DBConfigRow drFound = ( from c in MftDb.MftDBDataSet.DBConfig
                                                where c.SQLInstanceName.ToUpperInvariant() == SelectedDB.SQLInstanceName.ToUpperInvariant() &&
                                                      c.DatabaseName.ToUpperInvariant() == SelectedDB.DatabaseName.ToUpperInvariant() &&
                                                      c.HubName.ToUpperInvariant() == MachineName.LocalMachine.ComputerNameUpper
                                                select c ).FirstOrDefault();
            if( drFound == null ) // if we don't find it then relax the match and look again.
            {
               drFound = ( from c in MftDb.MftDBDataSet.DBConfig
                           where c.SQLInstanceName.ToUpperInvariant() == SelectedDB.SQLInstanceName.ToUpperInvariant() &&
                                 c.DatabaseName.ToUpperInvariant() == SelectedDB.DatabaseName.ToUpperInvariant()
                           select c ).FirstOrDefault();
            }
            // With no row, the exception goes to the catch below. It is reported, and the dialog
            // stays open with m_ConfigToReturn unchanged.
            if( drFound == null )
            {
               throw new System.ApplicationException( "DBConfig record was not found for hub." );
            }
            m_ConfigToReturn = drFound;
            // The selection closes the dialog at once with no Continue step; m_DBAccount and
            // m_Register4 keep whatever they held, often null.
            Close();
         }
         catch( System.Exception exc )
         {
            MftDb.g_WPFThemes.DebugNotify( exc, this );
         }
         finally
         {
            cSPI.SPIExit( RoutineIdx );
         }
      }

      /// <summary>
      /// Entry panel in plain open mode, so Continue will only find or build a config row, with no
      /// database creation.
      /// </summary>
      private void cmdOpenOther_Click( object sender, RoutedEventArgs e )
      {
         int RoutineIdx = 0;

         try
         {
            RoutineIdx = cSPI.SPIEnter( "OpenDatabase.cmdOpenOther_Click", SPIBase.EnterExitTraceLevels.Minor );
            m_CreatingDB = false;
            m_InitDb = false;
            txtDbName.Text = "";
            txtDBPath.Text = "";
            txtServerName.Text = "";
            txtFailServerName.Text = "";
            m_Register1 = "";
            m_Register2 = "";
            panelSelectList.Visibility = Visibility.Collapsed;
            panelOpen.Visibility = Visibility.Visible;
            txtServerName.Focus();
            EnableControls();
         }
         catch( System.Exception exc )
         {
            MftDb.g_WPFThemes.DebugNotify( exc, this );
         }
         finally
         {
            cSPI.SPIExit( RoutineIdx );
         }
      }

      /// <summary>
      /// async void, so exceptions are only seen by the catch below. Each validation failure shows
      /// an alert and returns, and the finally still runs.
      /// </summary>
      private async void cmdContinue_Click( object sender, RoutedEventArgs e )
      {
         int RoutineIdx = 0;

         try
         {
            RoutineIdx = cSPI.SPIEnter( "OpenDatabase.cmdContinue_Click", SPIBase.EnterExitTraceLevels.Minor );
            // Writing the trimmed text back fires TextChanged, which refreshes EnableControls; all
            // later checks and lookups use these trimmed values.
            txtDbName.Text = ( txtDbName.Text ?? string.Empty ).Trim( ' ' );
            txtDBPath.Text = ( txtDBPath.Text ?? string.Empty ).Trim( ' ' );
            txtServerName.Text = ( txtServerName.Text ?? string.Empty ).Trim( ' ' );
            txtFailServerName.Text = ( txtFailServerName.Text ?? string.Empty ).Trim( ' ' );
            if( ( txtServerName.Text ?? string.Empty ).Length == 0 )
            {
               MftDb.g_WPFThemes.DisplayAlert( "You must specify a SQL Server Instance Name. ", this );
               return;
            }
            if( ( txtDbName.Text ?? string.Empty ).Length == 0 )
            {
               MftDb.g_WPFThemes.DisplayAlert( "You must specify a Database Name. ", this );
               return;
            }
            // A failover partner equal to the main instance, ignoring case, is refused; an empty
            // failover box is allowed.
            if( ( txtFailServerName.Text ?? string.Empty ).Length > 0 && txtFailServerName.Text.Equals( txtServerName.Text, StringComparison.InvariantCultureIgnoreCase ) )
            {
               MftDb.g_WPFThemes.DisplayAlert( "The Failover Partner Server cannot be the same as the SQL Server Instance Name. ", this );
               return;
            }
            if( ( txtDBPath.Text ?? string.Empty ).Length == 0 && m_CreatingDB )
            {
               MftDb.g_WPFThemes.DisplayAlert( "You must specify a path for your new database. ", this );
               return;
            }
            // Creates a detached row for this computer with HubId 0, so m_ConfigToReturn is
            // non-null from here on. This call does not add it to the table, and
            // UpdateConfigRecord later replaces it.
            if( m_ConfigToReturn == null )
            {
               m_ConfigToReturn = MftDb.MftDBDataSet.DBConfig.NewDBConfigRow();
               m_ConfigToReturn.HubName = MachineName.LocalMachine.ComputerName;
               m_ConfigToReturn.HubId = 0;
            }
            if( m_CreatingDB )
            {
               // The path must be at least three characters long, and SPIBase.Mid at position 2
               // for one character must yield a colon, which the alert describes as a local drive
               // path.
               if( (txtDBPath.Text ?? string.Empty ).Length < 3 || SPIBase.Mid( txtDBPath.Text, 2, 1 ) != @":")
               {
                  MftDb.g_WPFThemes.DisplayAlert( "You must specify a new database path that is a local drive path to the SQL Server. ", this );
                  txtDBPath.Focus();
                  return;
               }
               // Repeats the .mdf rule from EnableControls here, at the point where the value is
               // used.
               if (!txtDBPath.Text.ToLower().EndsWith(@".mdf"))
               {
                  MftDb.g_WPFThemes.DisplayAlert( "Your SQL database file name must have a file extension of '.mdf'. ", this );
                  txtDBPath.Focus();
                  return;
               }
               // m_Register1 is non-empty only after cmdCredentials_Click received a value from
               // the CredentialsWindow.
               if( ( m_Register1 ?? string.Empty ).Length == 0 )
               {
                  MftDb.g_WPFThemes.DisplayAlert( "You must set new database credentials when creating a new database. ", this );
                  return;
               }
               // Setting the message shows the overlay and starts the elapsed timer before the
               // long await below.
               BusyTaskMessage = "Creating and initializing a new database...";
            }
            if( m_InitDb )
            {
               if( ( m_Register1 ?? string.Empty ).Length == 0 )
               {
                  MftDb.g_WPFThemes.DisplayAlert( "You must set new database credentials when initializing a new database. ", this );
                  return;
               }
               // Initialize mode always sends an empty path to CreateNewDatabaseAsync, even if the
               // path box held text.
               txtDBPath.Text = "";
               BusyTaskMessage = "Initializing an existing database...";
            }
            // Cleared before the work so that only a failure during this click stops
            // UpdateConfigRecord.
            m_BusyCancelRequested = false;
            if( m_CreatingDB || m_InitDb )
            {
               string UserSql = null;
               // m_Register4 comes from the CredentialsWindow and is translated with
               // SPICrypto.Symmetric.TranslateFrom in ASCII mode; the result is passed as the SQL
               // user value.
               UserSql = SPICrypto.Symmetric.TranslateFrom( m_Register4, EncodeTypes.encodeAscii );
               AgentCredentialsWindow dw = new AgentCredentialsWindow();
               dw.Owner = this;
               string AgentAccount = "";
               string AgentPass = "";
               // These defaults reach CreateNewDatabaseAsync unchanged if the
               // AgentCredentialsWindow leaves its ref arguments as they are.
               X509FindType CertFindType = X509FindType.FindByTimeNotYetValid;
               string CertMatchValue = "";
               AgentPass = dw.GetCredentials( ref AgentAccount, ref CertFindType, ref CertMatchValue );
               // The await keeps the UI responsive; the continuation resumes on the UI thread, so
               // UpdateConfigRecord and the busy setters can touch controls. If this throws,
               // UpdateConfigRecord is skipped and the dialog stays open.
               await m_MftDb.CreateNewDatabaseAsync( txtServerName.Text, txtDbName.Text, txtDBPath.Text, m_DBAccount, UserSql, txtFailServerName.Text, AgentAccount, AgentPass, CertFindType, CertMatchValue );
            }
            // Runs in every mode; in plain open mode it is the only real step. It rethrows its own
            // failures into the catch below.
            UpdateConfigRecord();
         }
         catch( System.Exception exc )
         {
            MftDb.g_WPFThemes.DebugNotify( exc, this );
            // After a failure the flag stays true until the next Continue or setting
            // BusyCancelVisibility clears it.
            m_BusyCancelRequested = true;
         }
         finally
         {
            // Clearing the message hides the overlay and stops the timer after both success and
            // failure. After an early validation return the message is already empty, so this does
            // nothing.
            BusyTaskMessage = "";
            cSPI.SPIExit( RoutineIdx );
         }
      }

      /// <summary>
      /// Shared by four text boxes; it only refreshes EnableControls.
      /// </summary>
      private void txtDbName_TextChanged( object sender, TextChangedEventArgs e )
      {
         EnableControls();
      }

      /// <summary>
      /// Requires a server and database name, then uses the same two-step, case-insensitive lookup
      /// as the list selection to find a row. The row supplies the current certificate criteria,
      /// the SqlOnlyForHub value and Register1 as starting values for the CredentialsWindow.
      /// </summary>
      private void cmdCredentials_Click( object sender, RoutedEventArgs e )
      {
         int RoutineIdx = 0;

         try
         {
            RoutineIdx = cSPI.SPIEnter( "OpenDatabase.cmdCredentials_Click", SPIBase.EnterExitTraceLevels.Minor );
            txtServerName.Text = ( txtServerName.Text ?? string.Empty ).Trim( ' ' );
            if( ( txtServerName.Text ?? string.Empty ).Length == 0 )
            {
               MftDb.g_WPFThemes.DisplayAlert( "You must specify a SQL Server Instance before you can set credentials. ", this );
               return;
            }
            txtDbName.Text = ( txtDbName.Text ?? string.Empty ).Trim( ' ' );
            if( ( txtDbName.Text ?? string.Empty ).Length == 0 )
            {
               MftDb.g_WPFThemes.DisplayAlert( "You must specify a SQL Database Name before you can set credentials. ", this );
               return;
            }
            // first search for the database in ours with our hostname to verify the account and register4 for this host
            MftDBConfig.DBConfigRow drFound = ( from c in MftDb.MftDBDataSet.DBConfig
                                                where c.SQLInstanceName.ToUpperInvariant() == txtServerName.Text.ToUpperInvariant() &&
                                                      c.DatabaseName.ToUpperInvariant() == txtDbName.Text.ToUpperInvariant() &&
                                                      c.HubName.ToUpperInvariant() == MachineName.LocalMachine.ComputerNameUpper
                                                select c ).FirstOrDefault();
            if( drFound == null ) // if we don't find it then relax the match and look again.
            {
               drFound = ( from c in MftDb.MftDBDataSet.DBConfig
                           where c.SQLInstanceName.ToUpperInvariant() == txtServerName.Text.ToUpperInvariant() &&
                                 c.DatabaseName.ToUpperInvariant() == txtDbName.Text.ToUpperInvariant()
                           select c ).FirstOrDefault();
            }
            // With no row, the certificate criteria reset to FindByTimeExpired with an empty match
            // value, and SqlOnlyForHub defaults to true.
            if( drFound == null )
            {
               m_CertFindType = X509FindType.FindByTimeExpired;
               m_CertMatchValue = "";
               m_SqlOnlyForHub = true; // so go ahead and set default
            }
            else
            {
               // The row stores the find type as an int, which is cast back to X509FindType here.
               m_CertFindType = (X509FindType)drFound.CertFindType;
               m_CertMatchValue = drFound.CertMatchValue;
               // A null column counts as true, the same default used when no row exists.
               if( drFound.IsSqlOnlyForHubNull() )
               {
                  m_SqlOnlyForHub = true; // so go ahead and set default
               }
               else
               {
                  m_SqlOnlyForHub = drFound.SqlOnlyForHub;
               }
            }

            string Register1 = "";
            if( drFound != null )
            {
               Register1 = drFound.Register1;
            }
            m_Register4 = null; // if not set here then it will be generated in the CredentialsWindow
            CredentialsWindow dw = new CredentialsWindow();
            dw.Owner = this;
            // The certificate fields, m_SqlOnlyForHub, m_DBAccount and m_Register4 are updated by
            // ref whatever the result. Register1 and Register2 are kept only when the window
            // leaves Register1 non-empty; otherwise the earlier m_Register1/m_Register2 stay.
            string Register2 = dw.GetCredentials( ref Register1, this, ref m_CertFindType, ref m_CertMatchValue, ref m_SqlOnlyForHub, ref m_DBAccount, ref m_Register4 );
            if( (Register1 ?? string.Empty).Length > 0 )
            {
               m_Register1 = Register1;
               m_Register2 = Register2;
            }
         }
         catch( System.Exception exc )
         {
            MftDb.g_WPFThemes.DebugNotify( exc, this );
         }
         finally
         {
            // Runs in the finally, so the Continue button state is refreshed even after a
            // validation return or an error.
            EnableControls();
            cSPI.SPIExit( RoutineIdx );
         }
      }
      #endregion

      #region appl

      /// <summary>
      /// Called at the end of Continue with trimmed field values. It returns early while
      /// BusyCancelRequested is true, then finds the row with the two-step lookup and either
      /// updates it in place or adds a new one. Changes stay in the in-memory DBConfig table; this
      /// method does not call SaveMFTDbConfig. Every successful path ends by closing the dialog.
      /// </summary>
      private void UpdateConfigRecord()
      {
         int RoutineIdx = 0;

         try
         {
            RoutineIdx = cSPI.SPIEnter( "OpenDatabase.UpdateConfigRecord", SPIBase.EnterExitTraceLevels.Minor );
            if( m_BusyCancelRequested )
            {
               return;
            }
            MftDBConfig.DBConfigRow drFound = ( from c in MftDb.MftDBDataSet.DBConfig // first search for the database in ours with our hostname to verify the account and register4 for this host
                                                where c.SQLInstanceName.ToUpperInvariant() == txtServerName.Text.ToUpperInvariant() && 
                                                   c.DatabaseName.ToUpperInvariant() == txtDbName.Text.ToUpperInvariant() &&
                                                   c.HubName.ToUpperInvariant() == MachineName.LocalMachine.ComputerNameUpper
                                                select c ).FirstOrDefault();
            if(drFound == null)
            {
               drFound = ( from c in MftDb.MftDBDataSet.DBConfig
                           where c.SQLInstanceName.ToUpperInvariant() == txtServerName.Text.ToUpperInvariant() && 
                              c.DatabaseName.ToUpperInvariant() == txtDbName.Text.ToUpperInvariant()
                           select c ).FirstOrDefault();
            }
            // Assigned before branching, so if the user declines below or lacks credentials,
            // m_ConfigToReturn already points at the found row while the dialog stays open.
            m_ConfigToReturn = drFound;
            if( drFound != null ) // if we found it then we are updating an existing item
            {
               // Updates without a prompt in create or init mode, or when the row already matches
               // exactly. For example, a row with "SQL1", "Mft", an empty failover and this hub
               // matches input of "sql1", "MFT" and "" ignoring case, and the row takes the user's
               // casing.
               if( m_CreatingDB || m_InitDb || 
                  ( txtDbName.Text.Equals( drFound.DatabaseName, StringComparison.InvariantCultureIgnoreCase ) &&
                  txtServerName.Text.Equals( drFound.SQLInstanceName, StringComparison.InvariantCultureIgnoreCase ) &&
                  txtFailServerName.Text.Equals( drFound.FailoverPartner, StringComparison.InvariantCultureIgnoreCase ) &&
                  drFound.HubName.ToUpperInvariant() == MachineName.LocalMachine.ComputerNameUpper ) )
               {
                  drFound.DatabaseName = txtDbName.Text;
                  drFound.SQLInstanceName = txtServerName.Text;
                  drFound.FailoverPartner = txtFailServerName.Text;
                  drFound.HubName = MachineName.LocalMachine.ComputerName;
                  // Without new credentials the row keeps its Register, certificate and
                  // SqlOnlyForHub values.
                  if( ( m_Register1 ?? string.Empty ).Length > 0 )
                  {
                     drFound.Register1 = m_Register1;
                     drFound.Register2 = m_Register2;
                     drFound.CertFindType = (int)m_CertFindType;
                     drFound.CertMatchValue = m_CertMatchValue;
                     drFound.SqlOnlyForHub = m_SqlOnlyForHub;
                  }
                  Close();
                  return;
               }
               // Reached only in plain open mode, when the row belongs to another hub or has a
               // different failover partner; the user must confirm overwriting it.
               if( !m_CreatingDB && !m_InitDb && 
                  !MftDb.g_WPFThemes.DisplayConfirm( "This change will update the existing record for the hub. Do you want to continue? " ) )
               {  // cancel
                  return; // the user cancelled
               }
               // Overwriting another row is allowed only with freshly set credentials.
               if( ( m_Register1 ?? string.Empty ).Length == 0 )
               {
                  MftDb.g_WPFThemes.DisplayAlert( "You must sent new database credentials if you update a database configuration. ", this );
                  return;
               }

               //
               // if no ThisComputerId is defined in this record we need to set it here
               //
               if( drFound.HubId <= 0 )
               {
                  // A row with HubId 0 or less gets its hub from the Servers entity whose name
                  // matches this computer, ignoring case. The wrapper is disposed when the lookup
                  // ends.
                  using( MFTEntitiesWrapper myMFTEntities = m_MftDb.CreateMftEntitiesWrapper() )
                  {
                     var qryComputerName = from s in myMFTEntities.MFTEntities.Servers
                                           where s.ServerName.ToUpper() == MachineName.LocalMachine.ComputerNameUpper
                                           select new { s.HubId, s.ServerName };
                     var eServer = qryComputerName.FirstOrDefault();
                     if( eServer != null ) 
                     { // then we have a valid ThisComputerId
                        drFound.HubName = eServer.ServerName;
                        drFound.HubId = eServer.HubId;
                        if( cSPI.cSPILog.LogIsActive )
                        {
                           cSPI.cSPILog.InsertMsg( string.Format( "HubId set to {0:n0}", drFound.HubId ), checkForDups: true, guardInsert: true );
                        }
                     }
                     else // otherwise unable to do so until back online.
                     {
                        // When the server is not found, the hub name is blanked and HubId set to 0
                        // rather than keeping the old values.
                        drFound.HubName = "";
                        drFound.HubId = 0;
                     }
                  }
               }

               drFound.DatabaseName = txtDbName.Text;
               drFound.SQLInstanceName = txtServerName.Text;
               drFound.FailoverPartner = txtFailServerName.Text;
               if ((m_Register1 ?? string.Empty).Length > 0)
               {
                  drFound.Register1 = m_Register1;
                  drFound.Register2 = m_Register2;
                  drFound.CertFindType = (int)m_CertFindType;
                  drFound.CertMatchValue = m_CertMatchValue;
                  drFound.SqlOnlyForHub = m_SqlOnlyForHub;
               }
               Close();
               return;
            }
            else // otherwise this is a new item that we are configuring
            {
               // No matching row exists, so a fresh one is built with a new Guid, Flags 0,
               // SqlOnlyForHub true, the current UTC access time and empty Register values.
               m_ConfigToReturn = MftDb.MftDBDataSet.DBConfig.NewDBConfigRow();
               m_ConfigToReturn.DatabaseName = txtDbName.Text;
               m_ConfigToReturn.SQLInstanceName = txtServerName.Text;
               m_ConfigToReturn.FailoverPartner = txtFailServerName.Text;
               m_ConfigToReturn.HubId = 0;
               m_ConfigToReturn.DBConfigId = Guid.NewGuid();
               m_ConfigToReturn.Flags = 0;
               m_ConfigToReturn.HubName = MachineName.LocalMachine.ComputerName;
               m_ConfigToReturn.SqlOnlyForHub = true;
               m_ConfigToReturn.LastAccess = DateTime.UtcNow;
               m_ConfigToReturn.Register1 = "";
               m_ConfigToReturn.Register2 = "";
               m_ConfigToReturn.CertFindType = (int)X509FindType.FindBySubjectDistinguishedName;
               // The default certificate match is a subject distinguished name made from this
               // computer's name plus a fixed organization part. If credentials were set, the
               // values from the CredentialsWindow replace these defaults.
               string CertMatchValue = "SPIMFT-" + MachineName.LocalMachine.ComputerName;
               m_ConfigToReturn.CertMatchValue = @"CN=" + CertMatchValue + @", O=BravaDor";
               if( ( m_Register1 ?? string.Empty ).Length > 0 )
               {
                  m_ConfigToReturn.Register1 = m_Register1;
                  m_ConfigToReturn.Register2 = m_Register2;
                  m_ConfigToReturn.CertFindType = (int)m_CertFindType;
                  m_ConfigToReturn.CertMatchValue = m_CertMatchValue;
                  m_ConfigToReturn.SqlOnlyForHub = m_SqlOnlyForHub;
               }
               // Adding the row to the table lets later lookups in this dialog and in the caller
               // find it.
               MftDb.MftDBDataSet.DBConfig.AddDBConfigRow( m_ConfigToReturn );
               Close();
               return;
            }
         }
         catch(Exception exc)
         {
            // Attaches the error and rethrows, so cmdContinue_Click reports it and sets
            // BusyCancelRequested.
            SPIBaseSource.SPI_AssertErrAttach( exc );
            throw;
         }
         finally
         {
            cSPI.SPIExit( RoutineIdx );
         }
      }

      /// <summary>
      /// Keeps the window on screen and the busy border at 80% of the new width.
      /// </summary>
      private void OpenDatabase_SizeChanged( object sender, SizeChangedEventArgs e )
      {
         WPFScreen.FitOntoScreen( this, e );
         borderBusy.Width = e.NewSize.Width * 0.8;
      }

      /// <summary>
      /// Uses the same two-step lookup, then deletes the first matching row and saves the config at
      /// once, unlike UpdateConfigRecord. Afterwards it returns to the list panel in plain open
      /// mode.
      /// </summary>
      private void cmdRemove_Click( object sender, RoutedEventArgs e )
      {
         int RoutineIdx = 0;

         try
         {
            RoutineIdx = cSPI.SPIEnter( "OpenDatabase.cmdRemove_Click", SPIBase.EnterExitTraceLevels.Minor );
            txtServerName.Text = ( txtServerName.Text ?? string.Empty ).Trim( ' ' );
            if( ( txtServerName.Text ?? string.Empty ).Length == 0 )
            {
               MftDb.g_WPFThemes.DisplayAlert( "You must specify a SQL Server Instance before you can set credentials. ", this );
               return;
            }
            txtDbName.Text = ( txtDbName.Text ?? string.Empty ).Trim( ' ' );
            if( ( txtDbName.Text ?? string.Empty ).Length == 0 )
            {
               MftDb.g_WPFThemes.DisplayAlert( "You must specify a SQL Database Name before you can set credentials. ", this );
               return;
            }
            // first search for the database in ours with our hostname to verify the account and register4 for this host
            MftDBConfig.DBConfigRow drFound = ( from c in MftDb.MftDBDataSet.DBConfig
                                                where c.SQLInstanceName.ToUpperInvariant() == txtServerName.Text.ToUpperInvariant() &&
                                                      c.DatabaseName.ToUpperInvariant() == txtDbName.Text.ToUpperInvariant() &&
                                                      c.HubName.ToUpperInvariant() == MachineName.LocalMachine.ComputerNameUpper
                                                select c ).FirstOrDefault();
            if( drFound == null ) // if we don't find it then relax the match and look again.
            {
               drFound = ( from c in MftDb.MftDBDataSet.DBConfig
                           where c.SQLInstanceName.ToUpperInvariant() == txtServerName.Text.ToUpperInvariant() &&
                                 c.DatabaseName.ToUpperInvariant() == txtDbName.Text.ToUpperInvariant()
                           select c ).FirstOrDefault();
            }
            if( drFound == null ) // nothing to remove
            {
               MftDb.g_WPFThemes.DisplayAlert( "Your Hub Server Name is not present in the dataset and cannot be deleted. ", this );
               return;
            }
            // DataRow.Delete removes a newly added row outright and marks any other row as
            // deleted, so the save call that follows persists the removal.
            drFound.Delete();
            m_MftDb.SaveMFTDbConfig();
            // The message names the server instance, not the database, so several databases on one
            // instance produce the same text.
            MftDb.g_WPFThemes.DisplayAlert( string.Format( "'{0} has been deleted. ", txtServerName.Text ), this );
            m_Register1 = "";
            m_Register2 = "";
            panelSelectList.Visibility = Visibility.Visible;
            panelOpen.Visibility = Visibility.Collapsed;
            m_CreatingDB = false;
            m_InitDb = false;
            comboDatabases.Focus();
         }
         catch( System.Exception exc )
         {
            MftDb.g_WPFThemes.DebugNotify( exc, this );
         }
         finally
         {
            cSPI.SPIExit( RoutineIdx );
         }
      }
      #endregion
   }
}
