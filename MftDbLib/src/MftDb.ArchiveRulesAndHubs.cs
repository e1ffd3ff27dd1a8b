/*
 * Seeds a new database with five default archive rules and their retention intervals, passes raw
 * SQL queries through to a helper, and lets a desktop user make a local server a Hub or stop it
 * being one. The hub path runs through ChangeHubAssignment. It clears active-hub flags after
 * confirmation and checks the chosen server. Then it either zeroes the server's HubId or calls
 * ConfigureNewHub, which picks a HubId and stages a new HubControl row before one save commits
 * everything. The three methods that touch entities bracket their work with SPIEnter and SPIExit,
 * and g_WPFThemes decides whether errors are shown to the user or thrown. They share instance
 * state such as HubId, DBGuid, ModuleName and DBProviderConnectionString.
 */
using LandaRia;
using SPIStdBaseWLib;
using SPIEntityHelperLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Data;
using System.Data.Entity;

namespace MftDbLib
{
    public partial class MftDb
    {
        #region Static Fields

        /// <summary>
        /// This is the default timeout the MftDb code will use when instantiating new db contexts
        /// </summary>
        public static Int32 DefaultTimeout = 300;

        /// <summary>
        /// MFT has a major/minor version numbering schema.  The major/minor version has a hardcoded
        /// production DB in a database.resource file.  At runtime, MFT looks for a DB with the same 
        /// major/minor version and if that cannot be found then it will take the DB from the resource 
        /// file as the corrent DB. The Mod value is the db version that is 
        /// saved to new databases during creation.  This MUST be updated for every official release. 
        /// </summary>
        public static Int32 CurrentMftDbVersion { get; } = 78;
        #endregion Static Fields

        #region Archive rules

        /// <summary>
        /// Define default archive rules for a new database.
        /// </summary>
        /// <param name="EntitiesContext"></param>
        /// <returns></returns>
        private async Task CreateDefaultArchiveRulesAsync(MftEntities EntitiesContext)
        {
            // Starts at zero so the finally block still has a value to pass to SPIExit if SPIEnter
            // itself throws.
            Int32 RoutineIdx = 0;
            try
            {
                // The routine name here is fixed text, whereas the hub methods build theirs from
                // reflection; the returned index is what SPIExit in finally needs.
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".CreateDefaultArchiveRules");

                #region Normal Documents

                // Every rule and interval below is only added to the context, and nothing is
                // written until the single SaveChangesAsync at the end, so all five rules and
                // their intervals are submitted in one call.
                var AR = new ArchiveRule();
                AR.AlterDate = DateTime.UtcNow;
                AR.AlterHubId = HubId;
                AR.AlterUser = "System";
                // Retention values are whole seconds in an int: 90 days is 90 × 86,400 = 7,776,000
                // seconds.
                AR.ArchiveRetention = (int)TimeSpan.FromDays(90).TotalSeconds;
                // The rule id is generated client-side so each interval below can reference it
                // through ArchiveRuleId before anything is saved.
                AR.ArchiveRuleId = Guid.NewGuid();
                AR.ArchiveRuleName = "Normal Documents";
                AR.Flags = 0;
                AR.RecentVersions = 3;
                EntitiesContext.ArchiveRules.Add(AR);
                #region per day for the first day (max 3 versions)
                // Each interval copies AlterDate and AlterUser from its parent rule, so a rule and
                // its intervals share one timestamp; IntervalEnd is in seconds, 86,400 for one
                // day.
                var ARI = new ArchiveRuleInterval();
                ARI.AlterDate = AR.AlterDate;
                ARI.AlterHubId = HubId;
                ARI.AlterUser = AR.AlterUser;
                ARI.ArchiveRuleId = AR.ArchiveRuleId;
                ARI.ArchiveRuleIntervalId = Guid.NewGuid();
                ARI.Flags = (Int32)RetentionPolicyFlags.Days;
                ARI.IntervalEnd = (int)TimeSpan.FromDays(1).TotalSeconds;
                ARI.MaxVersions = 3;
                EntitiesContext.ArchiveRuleIntervals.Add(ARI);
                #endregion per day for the first day (max 3 versions)
                #region per week for the first week (max 5 versions)
                // The ARI variable is reused, but the previous object is already held by the
                // context from its Add call, so reassigning the variable does not drop that
                // interval.
                ARI = new ArchiveRuleInterval();
                ARI.AlterDate = AR.AlterDate;
                ARI.AlterHubId = HubId;
                ARI.AlterUser = AR.AlterUser;
                ARI.ArchiveRuleId = AR.ArchiveRuleId;
                ARI.ArchiveRuleIntervalId = Guid.NewGuid();
                ARI.Flags = (Int32)RetentionPolicyFlags.Weeks;
                ARI.IntervalEnd = (int)TimeSpan.FromDays(7).TotalSeconds;
                ARI.MaxVersions = 5;
                EntitiesContext.ArchiveRuleIntervals.Add(ARI);
                #endregion per week for the first week (max 5 versions)
                #region per year for 3 years (max 5 versions)
                ARI = new ArchiveRuleInterval();
                ARI.AlterDate = AR.AlterDate;
                ARI.AlterHubId = HubId;
                ARI.AlterUser = AR.AlterUser;
                ARI.ArchiveRuleId = AR.ArchiveRuleId;
                ARI.ArchiveRuleIntervalId = Guid.NewGuid();
                ARI.Flags = (Int32)RetentionPolicyFlags.Years;
                // 365 × 3 = 1,095 days, or 94,608,000 seconds; leap days are not counted because a
                // year is fixed at 365 days.
                ARI.IntervalEnd = (int)TimeSpan.FromDays(365 * 3).TotalSeconds;
                ARI.MaxVersions = 5;
                EntitiesContext.ArchiveRuleIntervals.Add(ARI);
                #endregion per year for 3 years (max 5 versions)

                #endregion Normal Documents

                #region 3-Year Documents

                // AR is reassigned for the second rule, so the intervals that follow take
                // ArchiveRuleId from this new object and attach to it, not to the first rule.
                AR = new ArchiveRule();
                AR.AlterDate = DateTime.UtcNow;
                AR.AlterHubId = HubId;
                AR.AlterUser = "System";
                AR.ArchiveRetention = (int)TimeSpan.FromDays(90).TotalSeconds;
                AR.ArchiveRuleId = Guid.NewGuid();
                AR.ArchiveRuleName = "3-Year Documents";
                AR.Flags = 0;
                AR.RecentVersions = 2;
                EntitiesContext.ArchiveRules.Add(AR);
                #region per day for the first day (max 3 versions)
                ARI = new ArchiveRuleInterval();
                ARI.AlterDate = AR.AlterDate;
                ARI.AlterHubId = HubId;
                ARI.AlterUser = AR.AlterUser;
                ARI.ArchiveRuleId = AR.ArchiveRuleId;
                ARI.ArchiveRuleIntervalId = Guid.NewGuid();
                ARI.Flags = (Int32)RetentionPolicyFlags.Days;
                ARI.IntervalEnd = (int)TimeSpan.FromDays(1).TotalSeconds;
                ARI.MaxVersions = 3;
                EntitiesContext.ArchiveRuleIntervals.Add(ARI);
                #endregion per day for the first day (max 3 versions)
                #region per month for 3 months (max 6 versions)
                ARI = new ArchiveRuleInterval();
                ARI.AlterDate = AR.AlterDate;
                ARI.AlterHubId = HubId;
                ARI.AlterUser = AR.AlterUser;
                ARI.ArchiveRuleId = AR.ArchiveRuleId;
                ARI.ArchiveRuleIntervalId = Guid.NewGuid();
                ARI.Flags = (Int32)RetentionPolicyFlags.Months;
                // The month tier ends at 90 days, 7,776,000 seconds, the same span as this rule's
                // ArchiveRetention.
                ARI.IntervalEnd = (int)TimeSpan.FromDays(90).TotalSeconds;
                ARI.MaxVersions = 6;
                EntitiesContext.ArchiveRuleIntervals.Add(ARI);
                #endregion per month for 3 months (max 6 versions)
                #region per year for 3 years (max 5 versions)
                ARI = new ArchiveRuleInterval();
                ARI.AlterDate = AR.AlterDate;
                ARI.AlterHubId = HubId;
                ARI.AlterUser = AR.AlterUser;
                ARI.ArchiveRuleId = AR.ArchiveRuleId;
                ARI.ArchiveRuleIntervalId = Guid.NewGuid();
                ARI.Flags = (Int32)RetentionPolicyFlags.Years;
                ARI.IntervalEnd = (int)TimeSpan.FromDays(365 * 3).TotalSeconds;
                ARI.MaxVersions = 5;
                EntitiesContext.ArchiveRuleIntervals.Add(ARI);
                #endregion per year for 3 years (max 5 versions)
                #endregion 3-Year Documents

                #region 7-Year Documents

                // The third rule again reassigns AR, with RecentVersions back at 3 and a weekly
                // tier in place of the daily one.
                AR = new ArchiveRule();
                AR.AlterDate = DateTime.UtcNow;
                AR.AlterHubId = HubId;
                AR.AlterUser = "System";
                AR.ArchiveRetention = (int)TimeSpan.FromDays(90).TotalSeconds;
                AR.ArchiveRuleId = Guid.NewGuid();
                AR.ArchiveRuleName = "7-Year Documents";
                AR.Flags = 0;
                AR.RecentVersions = 3;
                EntitiesContext.ArchiveRules.Add(AR);
                #region per week for the first 2 weeks (max 5 versions)
                ARI = new ArchiveRuleInterval();
                ARI.AlterDate = AR.AlterDate;
                ARI.AlterHubId = HubId;
                ARI.AlterUser = AR.AlterUser;
                ARI.ArchiveRuleId = AR.ArchiveRuleId;
                ARI.ArchiveRuleIntervalId = Guid.NewGuid();
                ARI.Flags = (Int32)RetentionPolicyFlags.Weeks;
                // 14 days is 14 × 86,400 = 1,209,600 seconds.
                ARI.IntervalEnd = (int)TimeSpan.FromDays(14).TotalSeconds;
                ARI.MaxVersions = 5;
                EntitiesContext.ArchiveRuleIntervals.Add(ARI);
                #endregion per week for the first 2 weeks (max 5 versions)
                #region per month for 3 months
                ARI = new ArchiveRuleInterval();
                ARI.AlterDate = AR.AlterDate;
                ARI.AlterHubId = HubId;
                ARI.AlterUser = AR.AlterUser;
                ARI.ArchiveRuleId = AR.ArchiveRuleId;
                ARI.ArchiveRuleIntervalId = Guid.NewGuid();
                ARI.Flags = (Int32)RetentionPolicyFlags.Months;
                ARI.IntervalEnd = (int)TimeSpan.FromDays(90).TotalSeconds;
                ARI.MaxVersions = 5;
                EntitiesContext.ArchiveRuleIntervals.Add(ARI);
                #endregion per month for 3 months
                #region per year for 7 years (max 4 versions)
                ARI = new ArchiveRuleInterval();
                ARI.AlterDate = AR.AlterDate;
                ARI.AlterHubId = HubId;
                ARI.AlterUser = AR.AlterUser;
                ARI.ArchiveRuleId = AR.ArchiveRuleId;
                ARI.ArchiveRuleIntervalId = Guid.NewGuid();
                ARI.Flags = (Int32)RetentionPolicyFlags.Years;
                // 365 × 7 = 2,555 days, or 220,752,000 seconds.
                ARI.IntervalEnd = (int)TimeSpan.FromDays(365 * 7).TotalSeconds;
                ARI.MaxVersions = 4;  // every three months (4 per year)
                EntitiesContext.ArchiveRuleIntervals.Add(ARI);
                #endregion per year for 7 years (max 4 versions)

                #endregion 7-Year Documents

                #region Temporary Files (delete after 24 hours)

                AR = new ArchiveRule();
                AR.AlterDate = DateTime.UtcNow;
                AR.AlterHubId = HubId;
                AR.AlterUser = "System";
                // Retention is one day, 86,400 seconds, the same as the end of this rule's only
                // interval.
                AR.ArchiveRetention = (int)TimeSpan.FromDays(1).TotalSeconds;
                AR.ArchiveRuleId = Guid.NewGuid();
                AR.ArchiveRuleName = "Temporary Files";
                AR.Flags = 0;
                AR.RecentVersions = 1;
                EntitiesContext.ArchiveRules.Add(AR);
                #region per day for the first day (max 3 versions)
                ARI = new ArchiveRuleInterval();
                ARI.AlterDate = AR.AlterDate;
                ARI.AlterHubId = HubId;
                ARI.AlterUser = AR.AlterUser;
                ARI.ArchiveRuleId = AR.ArchiveRuleId;
                ARI.ArchiveRuleIntervalId = Guid.NewGuid();
                ARI.Flags = (Int32)RetentionPolicyFlags.Days;
                ARI.IntervalEnd = (int)TimeSpan.FromDays(1).TotalSeconds;
                ARI.MaxVersions = 3;
                EntitiesContext.ArchiveRuleIntervals.Add(ARI);
                #endregion per day for the first day (max 3 versions)

                #endregion Temporary Files (delete after 24 hours)

                #region Copies of files (50 years)

                AR = new ArchiveRule();
                AR.AlterDate = DateTime.UtcNow;
                AR.AlterHubId = HubId;
                AR.AlterUser = "System";
                // 365 × 50 = 18,250 days, or 1,576,800,000 seconds, which still fits an Int32
                // (maximum 2,147,483,647); a span beyond about 68 years would not fit.
                AR.ArchiveRetention = (int)TimeSpan.FromDays(365 * 50).TotalSeconds; // 50 years
                AR.ArchiveRuleId = Guid.NewGuid();
                AR.ArchiveRuleName = "All Copies Forever";
                AR.Flags = 0;
                AR.RecentVersions = 1;
                EntitiesContext.ArchiveRules.Add(AR);
                #region 50 years, unlimited versions
                ARI = new ArchiveRuleInterval();
                ARI.AlterDate = AR.AlterDate;
                ARI.AlterHubId = HubId;
                ARI.AlterUser = AR.AlterUser;
                ARI.ArchiveRuleId = AR.ArchiveRuleId;
                ARI.ArchiveRuleIntervalId = Guid.NewGuid();
                ARI.Flags = (Int32)RetentionPolicyFlags.Years;
                ARI.IntervalEnd = (int)TimeSpan.FromDays(365 * 50).TotalSeconds;
                // Int32.MaxValue is the largest count the field can hold, so this tier puts no
                // practical limit on versions.
                ARI.MaxVersions = Int32.MaxValue;
                EntitiesContext.ArchiveRuleIntervals.Add(ARI);
                #endregion 50 years, unlimited versions

                #endregion Copies of files (50 years)

                // The method's only database write; it submits every rule and interval added above
                // in one call.
                await SaveChangesAsync(EntitiesContext);
                return;
            }
            catch (Exception Exc)
            {
                // With no UI object the error is wrapped in an ApplicationException and thrown.
                // With one, it is only shown and the method returns normally, so the awaiting
                // caller cannot tell from the task that the rules were not saved.
                if (g_WPFThemes == null)
                {
                    // Non-interactive. Bail out
                    throw (new ApplicationException("Unexpected error: " + SPIException.SPI_ExceptionMessage(Exc)));
                }
                // This is WPF so just show the error to the user.
                g_WPFThemes.DebugNotify(Exc);
                return;
            }
            finally
            {
                // Runs on every exit path, including the return after a displayed error, so each
                // SPIEnter is paired with one SPIExit.
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }

        #endregion Archive rules

        #region Methods

        #region SQL Queries

        /// <summary>
        /// Execute a SQL query without using an EntityFramework context
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="EntitiesContext"></param>
        /// <param name="sql"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public List<T> SqlQuery<T>(DbContext EntitiesContext, string sql, params object[] parameters)
        {
            // Forwards the caller's context, the sql text and this instance's
            // DBProviderConnectionString to the helper, passing the parameters through unchanged,
            // and returns the helper's list.
            return SPIEntityHelperLib.EntityHelper.SqlQuery<T>(EntitiesContext, sql, DBProviderConnectionString, parameters);
        }
        /// <summary>
        /// Execute a SQL query without using an EntityFramework context
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="EntitiesContext"></param>
        /// <param name="sql"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public async Task<List<T>> SqlQueryAsync<T>(DbContext EntitiesContext, string sql, params object[] parameters)
        {
            // Async twin of SqlQuery with the same arguments; the awaited helper's list is
            // returned as is.
            return await SPIEntityHelperLib.EntityHelper.SqlQueryAsync<T>(EntitiesContext, sql, DBProviderConnectionString, parameters);
        }
        #endregion SQL Queries


        #region Hub Control methods

        /// <summary>
        /// Change the Hub configuration to use or stop using one of the local servers as a Hub. 
        /// This method ca only be called by a Desktop application program. 
        /// This method can wait for user input. 
        /// </summary>
        /// <param name="ServerId"></param>
        /// <param name="IsHub"></param>
        /// <returns>
        /// 0 = Hub removed; the new HubId = Hub created; -1 = cancelled
        /// </returns>
        public Int16 ChangeHubAssignment(Int32 ServerId, Boolean IsHub)
        {
            Int16 ReturnValue = 0;
            Int32 RoutineIdx = 0;
            // Set to -1 right away, so every early return below reports a cancel unless a branch
            // has already replaced it with 0 or a HubId.
            ReturnValue = -1; // Presume user cancel

            try
            {
                // The routine name comes from reflection on the running method, so renaming the
                // method changes the name passed to SPIEnter.
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + MethodBase.GetCurrentMethod().Name);

                // Checked first because every branch below may prompt through g_WPFThemes; without
                // it the method throws, and the catch rethrows after attaching the error.
                if (g_WPFThemes == null)
                {
                    throw (new ApplicationException("ChangeHubAssignment can only be called with a user interface. "));
                }

                Guid DBGuid = new Guid();
                // The value read for "DatabaseGuid" filters HubControl rows to this database, both
                // for the active-hub check and for finding the server's own record.
                DBGuid = ControlValueGet("DatabaseGuid", DBGuid);
                using (MFTEntitiesWrapper EntitiesContext = CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted))
                {
                    #region make sure no hubs are active
                    // Materialised once and reused later to find ServerHubControl, so it holds the
                    // rows as read here plus the IsActive changes made in the loop.
                    List<HubControl> HubControls = EntitiesContext.MFTEntities.HubControls.Where(c => c.HubDBGuid == DBGuid).ToList();
                    // Each active hub needs its own confirmation, and declining any one returns
                    // -1.
                    foreach (HubControl c in HubControls.Where(c => c.IsActive).ToList())
                    {
                        if (!g_WPFThemes.DisplayConfirm($"The Hub '{c.ServerName}' appears to be running. " +
                                                    "All Hub services using this database must be stopped before you can make changes to Hub configurations. " +
                                                    "If you are certain that all Hub services have been stopped, you may continue with your change. " +
                                                    $"{Environment.NewLine}Do you want to continue with your change?"))
                        {
                            return ReturnValue;
                        }
                        // Mark the service as not running
                        c.IsActive = false;
                        // Saved for each hub inside the loop rather than once after it, so hubs
                        // confirmed before a later decline stay saved as inactive.
                        SaveChanges(EntitiesContext.MFTEntities);
                    }
                    #endregion make sure no hubs are active

                    // Looked up across all servers, not only those tied to DBGuid; an unknown id
                    // shows an alert and returns -1.
                    Server ServerItem = EntitiesContext.MFTEntities.Servers.Where(s => s.ServerId == ServerId).FirstOrDefault();
                    if (ServerItem == null)
                    {
                        g_WPFThemes.DisplayAlert("The server you are trying to update for a Hub configuration does not exist. ");
                        return ReturnValue;
                    }

                    // Null when this server has no HubControl row for the database; both branches
                    // below allow for that.
                    HubControl ServerHubControl = HubControls.Where(c => c.ServerId == ServerId).FirstOrDefault();
                    if (!IsHub) // Change not be a Hub or connect to a Hub
                    {
                        #region Closing a Hub Service
                        // A missing HubControl row is only logged here, and only when logging is
                        // on; removal still goes ahead if the server has a nonzero HubId.
                        if (ServerHubControl == null && SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        {
                            SPIBaseSource.cSPI.cSPILog.InsertMsg($"There is no HubControl record for {ServerItem.ServerName}. ", true, true);
                        }
                        if (ServerItem.HubId == 0)
                        {
                            g_WPFThemes.DisplayAlert($"'{ServerItem.ServerName}' is not currently configured as an MFT Hub. ");
                            return ReturnValue;
                        }
                        // Counts every server with a nonzero HubId, this one included, so a count
                        // of 1 means removing it would leave no Hub at all.
                        if (EntitiesContext.MFTEntities.Servers.Where(s => s.HubId != 0).Count() <= 1)
                        {
                            g_WPFThemes.DisplayAlert($"'{ServerItem.ServerName}' cannot be removed as an MFT Hub because it is the only Hub defined. " +
                                                    $"Run the Desktop program on a new Hub machine and add that machine as a Hub. You can then remove the old Hub reference. ");
                            return ReturnValue;
                        }
                        if (!g_WPFThemes.DisplayConfirm($"Do you want to stop using '{ServerItem.ServerName}' as an MFT Hub? "))
                        {
                            return ReturnValue;
                        }
                        // ReturnValue becomes 0 only after the user confirms; a HubId of 0 marks
                        // the server as no longer a Hub.
                        ReturnValue = 0;
                        ServerItem.HubId = 0;
                        if (ServerHubControl != null)
                        {
                            ServerHubControl.IsHub = false;
                            ServerHubControl.AlterDate = DateTime.UtcNow;
                        }
                        // One save commits the server's cleared HubId and, when a row exists, the
                        // HubControl update.
                        SaveChanges(EntitiesContext.MFTEntities);
                        #endregion Closing a Hub Service
                    }
                    else // start a new hub
                    {
                        #region Creating a new Hub Service

                        // A nonzero HubId already marks a Hub, so assigning it again is refused
                        // with -1.
                        if (ServerItem.HubId != 0)
                        {
                            g_WPFThemes.DisplayAlert($"{ServerItem.ServerName} is already configured as a MFT Hub. ");
                            return ReturnValue;
                        }

                        // Compares case-insensitively by upper-casing the stored name against the
                        // local computer name, so a new Hub can only be assigned from the machine
                        // it will run on.
                        if (ServerItem.ServerName.ToUpperInvariant() != MachineName.LocalMachine.ComputerNameUpper)
                        {
                            g_WPFThemes.DisplayAlert("You can only assign a new MFT Hub when running the Desktop program on the new Hub machine. " +
                                                    "The Hub service needs to reference the database location used by the Desktop. ");
                            return ReturnValue;
                        }

                        // -1 tells ConfigureNewHub to compute a fresh HubId; an existing
                        // HubControl row instead offers its own HubId for reuse.
                        Int16 HubIdSource = -1;
                        if (ServerHubControl != null)
                        {
                            HubIdSource = ServerHubControl.HubId;
                            ServerHubControl.IsHub = true;
                            ServerHubControl.ServerId = ServerItem.ServerId;
                            ServerHubControl.ServerName = ServerItem.ServerName;
                            ServerHubControl.AlterDate = DateTime.UtcNow;
                        }
                        // ConfigureNewHub sets ServerItem.HubId and adds a further HubControl row
                        // to the context without saving, and its HubId becomes the return value.
                        ReturnValue = ConfigureNewHub(EntitiesContext.MFTEntities, HubIdSource, ServerItem);
                        if (SPIBaseSource.cSPI.cSPILog.LogIsActive) SPIBaseSource.cSPI.cSPILog.InsertMsg(ServerItem.ToString(), true, true);
                        // Commits the server's new HubId, any edited existing HubControl row and
                        // the newly added one together.
                        SaveChanges(EntitiesContext.MFTEntities);
                        #endregion Creating a new Hub Service
                    }

                }
                return ReturnValue;
            }
            catch (Exception Exc)
            {
                // Attaches the error for the SPI framework and rethrows, so callers see the
                // original exception and no ReturnValue is returned.
                SPIBaseSource.SPI_AssertErrAttach(Exc);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }
        /// <summary>
        /// Assign a HubId to a newly configured server. The new server can be a Hub or Client. 
        /// </summary>
        /// <param name="EntitiesContext"></param>
        /// <param name="NewHubId"></param>
        /// <param name="NewServer"></param>
        /// <returns>New HubId</returns>
        private Int16 ConfigureNewHub(MftEntities EntitiesContext, Int16 NewHubId, Server NewServer)
        {
            Int32 RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + MethodBase.GetCurrentMethod().Name);

                #region Get a new HubId 
                // Only a positive id is reused; -1 from ChangeHubAssignment, or a zero or negative
                // HubId from an existing row, falls through to computing a new one.
                if (NewHubId > 0)
                {
                    // The HubId was copied from a configuration record
                    NewServer.HubId = NewHubId;
                }
                else
                {
                    // Takes the highest HubId in HubControls plus one; on an empty table
                    // FirstOrDefault yields 0, giving 1. For example, a highest HubControl HubId
                    // of 3 gives 4.
                    NewServer.HubId = EntityHelper.ExecuteLinqQuery(() => // Make the query repeatable
                    {
#pragma warning disable CA2100 // Query is dynamic
                        return (Int16)((from h in EntitiesContext.HubControls.OrderByDescending(h => h.HubId) select h.HubId).FirstOrDefault() + 1);
#pragma warning restore CA2100 // Review SQL queries for security vulnerabilities
                    }, "NewServer.HubId");
                    // The same computation over Servers, whose HubIds can still be in use by
                    // clients. If the highest there is 5 this yields 6, and the check below picks
                    // 6 over 4.
                    Int16 LargestHubIdFromServers = EntityHelper.ExecuteLinqQuery(() => // Make the query repeatable
                    {
#pragma warning disable CA2100 // Query is dynamic
                        return (Int16)((from h in EntitiesContext.Servers.OrderByDescending(h => h.HubId) select h.HubId).FirstOrDefault() + 1);
#pragma warning restore CA2100 // Review SQL queries for security vulnerabilities
                    }, "LargestHubIdFromServers");
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive) SPIBaseSource.cSPI.cSPILog.InsertMsg($"NewServer.HubId={NewServer.HubId:n0}, LargestHubIdFromServers={LargestHubIdFromServers:n0} ", true, true);

                    // Only a strictly larger value wins, so on a tie the HubControls-based id is
                    // kept.
                    if (LargestHubIdFromServers > NewServer.HubId)
                    {
                        // The old HubId was used by a client so we want that used instead.  
                        // This completely replaces the old HubId as if the new Hub was the source machine. 
                        NewServer.HubId = LargestHubIdFromServers;
                    }
                }
                #endregion Get a new HubId 

                // Selecting true with FirstOrDefault gives true when at least one HubControl row
                // has IsHub set, and false, the bool default, when none does; the query is not
                // filtered by DBGuid.
                Boolean OtherHubsPresent = EntityHelper.ExecuteLinqQuery(() => // Make the query repeatable
                {
#pragma warning disable CA2100 // Query is dynamic
                    return (from h in EntitiesContext.HubControls.Where(h => h.IsHub) select true).FirstOrDefault();
#pragma warning restore CA2100 // Review SQL queries for security vulnerabilities
                }, "OtherHubsPresent");

                #region Create a new HubControl record
                HubControl NewHubControl = new HubControl();
                NewHubControl.AlterDate = DateTime.UtcNow;
                NewHubControl.HubId = NewServer.HubId;
                // DBGuid here is the class member, not the local of the same name in
                // ChangeHubAssignment.
                NewHubControl.HubDBGuid = DBGuid;
                NewHubControl.Flags = 0;
                // IsActive starts false, so the Hub counts as not running until other code sets
                // it.
                NewHubControl.IsActive = false;
                // The first Hub recorded becomes both group master and hub master; later ones get
                // neither.
                NewHubControl.IsGroupMaster = !OtherHubsPresent;
                NewHubControl.IsHubMaster = !OtherHubsPresent;
                NewHubControl.IsHub = true;
                NewHubControl.ServerId = NewServer.ServerId;
                NewHubControl.ServerName = NewServer.ServerName;
                NewHubControl.RuleSetInstanceIdNext = 1;  // This ensures that the Hub will populate RuleSetInstanceId-values it posts. 
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive) SPIBaseSource.cSPI.cSPILog.InsertMsg(NewHubControl.ToString(), true, true);
                // Only added to the context; the caller's SaveChanges writes it, so if the caller
                // does not save, no row is created.
                EntitiesContext.HubControls.Add(NewHubControl);
                #endregion Create a new HubControl record

                // Returns the id stored on NewServer, whichever path above set it.
                return NewServer.HubId;
            }
            catch (Exception Exc)
            {
                SPIBaseSource.SPI_AssertErrAttach(Exc);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }

        #endregion Hub Control methods

        #region Global settings

        /// <summary>
        /// Writes a message to the trace log
        /// </summary>
        /// <param name="Msg"></param>
        private void TraceDBLog(string Msg)
        {
            // Unlike the other log calls in this file, this one writes without first checking
            // LogIsActive.
            SPIBaseSource.cSPI.cSPILog.InsertMsg(Msg, true, true);
        }
        #endregion Global settings

        #endregion Methods
    }
}
