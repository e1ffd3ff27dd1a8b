/*
 * An Entity Framework 6 context that exposes DbSet properties for the model's entity types,
 * including FileIdDefinition, FileState, HistoryDatabase and HubControl. The model is not built
 * from code: OnModelCreating throws, so the context works only with a connection string that
 * supplies model metadata, whether it comes from the configured name or is passed to the
 * constructor. The DbConfigurationType attribute makes Entity Framework use SPIEntityConfiguration
 * as the code-based configuration for this context.
 */
using System.Data.Entity;
using System.Data.Entity.Infrastructure;

namespace MftDbLib
{
    [DbConfigurationType(typeof(SPIEntityHelperLib.SPIEntityConfiguration))]
    public partial class MftEntities : DbContext
    {
        /// <summary>
        /// The string is handed unchanged to DbContext, so it may be either a name=... reference to
        /// a configuration entry or a full Entity Framework connection string. It must lead to
        /// model metadata, or model building reaches the throw in OnModelCreating.
        /// </summary>
        public MftEntities(string ConnectionString)
            : base(ConnectionString)
        {
        }

        /// <summary>
        /// Reads the connection string named MftEntities from the application configuration; Entity
        /// Framework fails if no such entry exists.
        /// </summary>
        public MftEntities()
            : base("name=MftEntities")
        {
        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Entity Framework calls OnModelCreating only when it builds the model Code First, so
            // throwing here stops a connection string without model metadata from building a model
            // out of these classes.
            throw new UnintentionalCodeFirstException();
        }

        /// <summary>
        /// DbContext finds these public DbSet properties and assigns them when the context is
        /// constructed, so they can be used right after creation. Because they are virtual, a
        /// derived class can replace them.
        /// </summary>
        public virtual DbSet<AccessKey> AccessKeys { get; set; }
        public virtual DbSet<AgentAdapter> AgentAdapters { get; set; }
        public virtual DbSet<AgentConfig> AgentConfigs { get; set; }
        public virtual DbSet<AgentConnection> AgentConnections { get; set; }
        public virtual DbSet<AlertDefn> AlertDefns { get; set; }
        public virtual DbSet<AlertFilter> AlertFilters { get; set; }
        public virtual DbSet<ArchiveRuleInterval> ArchiveRuleIntervals { get; set; }
        public virtual DbSet<ArchiveRule> ArchiveRules { get; set; }
        public virtual DbSet<CompletedAction> CompletedActions { get; set; }
        public virtual DbSet<DelayedStateScan> DelayedStateScans { get; set; }
        public virtual DbSet<DesktopFolder> DesktopFolders { get; set; }
        public virtual DbSet<EncryptionKey> EncryptionKeys { get; set; }
        public virtual DbSet<EndpointRootPath> EndpointRootPaths { get; set; }
        public virtual DbSet<FtpProfile> FtpProfiles { get; set; }
        public virtual DbSet<HubControl> HubControls { get; set; }
        public virtual DbSet<Interval> Intervals { get; set; }
        public virtual DbSet<IntervalSet> IntervalSets { get; set; }
        public virtual DbSet<IntervalSizeFilter> IntervalSizeFilters { get; set; }
        public virtual DbSet<JobStatistic> JobStatistics { get; set; }
        public virtual DbSet<QueuedAction> QueuedActions { get; set; }
        public virtual DbSet<QueuedArchiveThin> QueuedArchiveThins { get; set; }
        public virtual DbSet<QueuedFolderScan> QueuedFolderScans { get; set; }
        public virtual DbSet<QueuedStateScan> QueuedStateScans { get; set; }
        public virtual DbSet<RulePath> RulePaths { get; set; }
        public virtual DbSet<Rule> Rules { get; set; }
        public virtual DbSet<RuleSet> RuleSets { get; set; }
        public virtual DbSet<Schedule> Schedules { get; set; }
        public virtual DbSet<Security> Securities { get; set; }
        public virtual DbSet<ServerFolder> ServerFolders { get; set; }
        public virtual DbSet<Server> Servers { get; set; }
        public virtual DbSet<ShareGroupAccessKey> ShareGroupAccessKeys { get; set; }
        public virtual DbSet<ShareGroup> ShareGroups { get; set; }
        public virtual DbSet<SmtpProfile> SmtpProfiles { get; set; }
        public virtual DbSet<SPI_Control> SPI_Controls { get; set; }
        public virtual DbSet<StagingArea> StagingAreas { get; set; }
        public virtual DbSet<Tombstone> Tombstones { get; set; }
        public virtual DbSet<TriggerAction> TriggerActions { get; set; }
        public virtual DbSet<TriggerEventGroup> TriggerEventGroups { get; set; }
        public virtual DbSet<TriggerEvent> TriggerEvents { get; set; }
        public virtual DbSet<Trigger> Triggers { get; set; }
        public virtual DbSet<VolumeCheckpoint> VolumeCheckpoints { get; set; }
        public virtual DbSet<Volume> Volumes { get; set; }
        public virtual DbSet<ChangeLog> ChangeLogs { get; set; }
        public virtual DbSet<ServerUsage> ServerUsages { get; set; }
        public virtual DbSet<HistoryDatabase> HistoryDatabases { get; set; }
        public virtual DbSet<RootGroup> RootGroups { get; set; }
        public virtual DbSet<RootPath> RootPaths { get; set; }
        public virtual DbSet<FileIdDefinition> FileIdDefinitions { get; set; }
        public virtual DbSet<RootCheckpoint> RootCheckpoints { get; set; }
        public virtual DbSet<FileState> FileStates { get; set; }
        public virtual DbSet<Alert> Alerts { get; set; }
    }
}
