// Stand-in for the maker's SPIComConfigLib, not in this repository: only the members MftDbLib calls.
using System;
using System.Collections.Generic;
using System.Data;

namespace SPIComConfigLib
{
    /// <summary>
    /// The communication configuration of the agents: typed by hand with only the members the
    /// code uses. DateTime columns hold UTC.
    /// </summary>
    public class DBAgentConfig : DataSet
    {
        public DBAgentConfig()
        {
            DataSetName = "DBAgentConfig";
            Tables.Add(new SourceDatabasesDataTable());
            Tables.Add(new ServiceConfigsDataTable());
            Tables.Add(new AgentConfigsDataTable());
            Tables.Add(new AgentConnectionsDataTable());
        }

        public SourceDatabasesDataTable SourceDatabases => (SourceDatabasesDataTable)Tables["SourceDatabases"];

        public ServiceConfigsDataTable ServiceConfigs => (ServiceConfigsDataTable)Tables["ServiceConfigs"];

        public AgentConfigsDataTable AgentConfigs => (AgentConfigsDataTable)Tables["AgentConfigs"];

        public AgentConnectionsDataTable AgentConnections => (AgentConnectionsDataTable)Tables["AgentConnections"];

        /// <summary>The typed-table plumbing the four tables share: rows of TRow, made by create.</summary>
        public abstract class TypedTable<TRow> : TypedTableBase<TRow> where TRow : DataRow
        {
            private readonly Func<DataRowBuilder, TRow> m_Create;

            protected TypedTable(string tableName, Func<DataRowBuilder, TRow> create)
            {
                TableName = tableName;
                m_Create = create;
            }

            protected override Type GetRowType()
            {
                return typeof(TRow);
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return m_Create(builder);
            }
        }

        public class SourceDatabasesDataTable : TypedTable<SourceDatabasesRow>
        {
            public SourceDatabasesDataTable()
                : base("SourceDatabases", builder => new SourceDatabasesRow(builder))
            {
                DataColumn key = Columns.Add("DBGUID", typeof(Guid));
                Columns.Add("AlterDate", typeof(DateTime)).DateTimeMode = DataSetDateTime.Utc;
                Columns.Add("DBDateZero", typeof(DateTime)).DateTimeMode = DataSetDateTime.Utc;
                Columns.Add("Description", typeof(string));
                Columns.Add("Flags", typeof(int));
                Columns.Add("SchemaVersion", typeof(int));
                PrimaryKey = new[] { key };
            }

            public SourceDatabasesRow FindByDBGUID(Guid DBGUID)
            {
                return (SourceDatabasesRow)Rows.Find(DBGUID);
            }

            public SourceDatabasesRow NewSourceDatabasesRow()
            {
                return (SourceDatabasesRow)NewRow();
            }

            public void AddSourceDatabasesRow(SourceDatabasesRow row)
            {
                Rows.Add(row);
            }
        }

        public class SourceDatabasesRow : DataRow
        {
            internal SourceDatabasesRow(DataRowBuilder builder)
                : base(builder)
            {
            }

            public Guid DBGUID { get => (Guid)this["DBGUID"]; set => this["DBGUID"] = value; }
            public DateTime AlterDate { get => (DateTime)this["AlterDate"]; set => this["AlterDate"] = value; }
            public DateTime DBDateZero { get => (DateTime)this["DBDateZero"]; set => this["DBDateZero"] = value; }
            public string Description { get => this["Description"] as string; set => this["Description"] = value; }
            public int Flags { get => (int)this["Flags"]; set => this["Flags"] = value; }
            public int SchemaVersion { get => (int)this["SchemaVersion"]; set => this["SchemaVersion"] = value; }
        }

        public class ServiceConfigsDataTable : TypedTable<ServiceConfigsRow>
        {
            public ServiceConfigsDataTable()
                : base("ServiceConfigs", builder => new ServiceConfigsRow(builder))
            {
                DataColumn key = Columns.Add("ServiceConfigId", typeof(Guid));
                Columns.Add("DBGUID", typeof(Guid));
                Columns.Add("ServerId", typeof(int));
                Columns.Add("ComputerName", typeof(string));
                Columns.Add("SID", typeof(string));
                Columns.Add("AgentOptions", typeof(int));
                Columns.Add("CertFindType", typeof(int));
                Columns.Add("CertMatchValue", typeof(string));
                Columns.Add("DestLimitBytesPerMS", typeof(float));
                Columns.Add("Flags", typeof(int));
                Columns.Add("MaxDiskBusy", typeof(short));
                Columns.Add("MaxFileCopies", typeof(short));
                Columns.Add("SendIPAddress", typeof(string));
                Columns.Add("SystemLimitBytesPerMS", typeof(float));
                Columns.Add("SystemLimitPercentOfNet", typeof(float));
                Columns.Add("TracePath", typeof(string));
                Columns.Add("VersionMajor", typeof(int));
                Columns.Add("VersionMinor", typeof(int));
                Columns.Add("AlterDate", typeof(DateTime)).DateTimeMode = DataSetDateTime.Utc;
                Columns.Add("AlterUser", typeof(string));
                PrimaryKey = new[] { key };
            }

            public ServiceConfigsRow NewServiceConfigsRow()
            {
                return (ServiceConfigsRow)NewRow();
            }

            public void AddServiceConfigsRow(ServiceConfigsRow row)
            {
                Rows.Add(row);
            }
        }

        public class ServiceConfigsRow : DataRow
        {
            internal ServiceConfigsRow(DataRowBuilder builder)
                : base(builder)
            {
            }

            public Guid ServiceConfigId { get => (Guid)this["ServiceConfigId"]; set => this["ServiceConfigId"] = value; }
            public Guid DBGUID { get => (Guid)this["DBGUID"]; set => this["DBGUID"] = value; }
            public int ServerId { get => (int)this["ServerId"]; set => this["ServerId"] = value; }
            public string ComputerName { get => this["ComputerName"] as string; set => this["ComputerName"] = value; }
            public string SID { get => this["SID"] as string; set => this["SID"] = value; }
            public int AgentOptions { get => (int)this["AgentOptions"]; set => this["AgentOptions"] = value; }
            public int CertFindType { get => (int)this["CertFindType"]; set => this["CertFindType"] = value; }
            public string CertMatchValue { get => this["CertMatchValue"] as string; set => this["CertMatchValue"] = value; }
            public float DestLimitBytesPerMS { get => (float)this["DestLimitBytesPerMS"]; set => this["DestLimitBytesPerMS"] = value; }
            public int Flags { get => (int)this["Flags"]; set => this["Flags"] = value; }
            public short MaxDiskBusy { get => (short)this["MaxDiskBusy"]; set => this["MaxDiskBusy"] = value; }
            public short MaxFileCopies { get => (short)this["MaxFileCopies"]; set => this["MaxFileCopies"] = value; }
            public string SendIPAddress { get => this["SendIPAddress"] as string; set => this["SendIPAddress"] = value; }
            public float SystemLimitBytesPerMS { get => (float)this["SystemLimitBytesPerMS"]; set => this["SystemLimitBytesPerMS"] = value; }
            public float SystemLimitPercentOfNet { get => (float)this["SystemLimitPercentOfNet"]; set => this["SystemLimitPercentOfNet"] = value; }
            public string TracePath { get => this["TracePath"] as string; set => this["TracePath"] = value; }
            public int VersionMajor { get => (int)this["VersionMajor"]; set => this["VersionMajor"] = value; }
            public int VersionMinor { get => (int)this["VersionMinor"]; set => this["VersionMinor"] = value; }
            public DateTime AlterDate { get => (DateTime)this["AlterDate"]; set => this["AlterDate"] = value; }
            public string AlterUser { get => this["AlterUser"] as string; set => this["AlterUser"] = value; }
        }

        public class AgentConfigsDataTable : TypedTable<AgentConfigsRow>
        {
            public AgentConfigsDataTable()
                : base("AgentConfigs", builder => new AgentConfigsRow(builder))
            {
                DataColumn key = Columns.Add("AgentConfigId", typeof(Guid));
                Columns.Add("ServiceConfigId", typeof(Guid));
                Columns.Add("AccessName", typeof(string));
                Columns.Add("BindingType", typeof(int));
                Columns.Add("EncryptionType", typeof(int));
                Columns.Add("Flags", typeof(int));
                Columns.Add("PortNumber", typeof(int));
                Columns.Add("LimitBytesPerMS", typeof(double));
                Columns.Add("LimitPercentOfNet", typeof(double));
                Columns.Add("TimeoutSeconds", typeof(int));
                Columns.Add("AlterDate", typeof(DateTime)).DateTimeMode = DataSetDateTime.Utc;
                Columns.Add("AlterUser", typeof(string));
                PrimaryKey = new[] { key };
            }

            public AgentConfigsRow NewAgentConfigsRow()
            {
                return (AgentConfigsRow)NewRow();
            }

            public void AddAgentConfigsRow(AgentConfigsRow row)
            {
                Rows.Add(row);
            }
        }

        public class AgentConfigsRow : DataRow
        {
            internal AgentConfigsRow(DataRowBuilder builder)
                : base(builder)
            {
            }

            public Guid AgentConfigId { get => (Guid)this["AgentConfigId"]; set => this["AgentConfigId"] = value; }
            public Guid ServiceConfigId { get => (Guid)this["ServiceConfigId"]; set => this["ServiceConfigId"] = value; }
            public string AccessName { get => this["AccessName"] as string; set => this["AccessName"] = value; }
            public int BindingType { get => (int)this["BindingType"]; set => this["BindingType"] = value; }
            public int EncryptionType { get => (int)this["EncryptionType"]; set => this["EncryptionType"] = value; }
            public int Flags { get => (int)this["Flags"]; set => this["Flags"] = value; }
            public int PortNumber { get => (int)this["PortNumber"]; set => this["PortNumber"] = value; }
            public double LimitBytesPerMS { get => (double)this["LimitBytesPerMS"]; set => this["LimitBytesPerMS"] = value; }
            public double LimitPercentOfNet { get => (double)this["LimitPercentOfNet"]; set => this["LimitPercentOfNet"] = value; }
            public int TimeoutSeconds { get => (int)this["TimeoutSeconds"]; set => this["TimeoutSeconds"] = value; }
            public DateTime AlterDate { get => (DateTime)this["AlterDate"]; set => this["AlterDate"] = value; }
            public string AlterUser { get => this["AlterUser"] as string; set => this["AlterUser"] = value; }
        }

        public class AgentConnectionsDataTable : TypedTable<AgentConnectionsRow>
        {
            public AgentConnectionsDataTable()
                : base("AgentConnections", builder => new AgentConnectionsRow(builder))
            {
                DataColumn key = Columns.Add("ConnectionId", typeof(Guid));
                Columns.Add("SourceServiceConfigId", typeof(Guid));
                Columns.Add("DestServiceConfigId", typeof(Guid));
                Columns.Add("RouteServiceConfigId", typeof(Guid));
                Columns.Add("RouteAgentConfigId", typeof(Guid));
                Columns.Add("AccessName", typeof(string));
                Columns.Add("BestBytesPerMS", typeof(float));
                Columns.Add("Compression", typeof(int));
                Columns.Add("Flags", typeof(int));
                Columns.Add("Latency", typeof(float));
                Columns.Add("LimitBytesPerMS", typeof(double));
                Columns.Add("LimitPercentOfNet", typeof(double));
                Columns.Add("PerformanceTestDate", typeof(DateTime)).DateTimeMode = DataSetDateTime.Utc;
                Columns.Add("Priority", typeof(short));
                Columns.Add("SendIPAddress", typeof(string));
                Columns.Add("TimeoutSeconds", typeof(int));
                Columns.Add("AlterDate", typeof(DateTime)).DateTimeMode = DataSetDateTime.Utc;
                PrimaryKey = new[] { key };
            }

            public AgentConnectionsRow NewAgentConnectionsRow()
            {
                return (AgentConnectionsRow)NewRow();
            }

            public void AddAgentConnectionsRow(AgentConnectionsRow row)
            {
                Rows.Add(row);
            }
        }

        public class AgentConnectionsRow : DataRow
        {
            internal AgentConnectionsRow(DataRowBuilder builder)
                : base(builder)
            {
            }

            public Guid ConnectionId { get => (Guid)this["ConnectionId"]; set => this["ConnectionId"] = value; }
            public Guid SourceServiceConfigId { get => (Guid)this["SourceServiceConfigId"]; set => this["SourceServiceConfigId"] = value; }
            public Guid DestServiceConfigId { get => (Guid)this["DestServiceConfigId"]; set => this["DestServiceConfigId"] = value; }
            public Guid RouteServiceConfigId { get => (Guid)this["RouteServiceConfigId"]; set => this["RouteServiceConfigId"] = value; }
            public Guid RouteAgentConfigId { get => (Guid)this["RouteAgentConfigId"]; set => this["RouteAgentConfigId"] = value; }
            public string AccessName { get => this["AccessName"] as string; set => this["AccessName"] = value; }
            public float BestBytesPerMS { get => (float)this["BestBytesPerMS"]; set => this["BestBytesPerMS"] = value; }
            public int Compression { get => (int)this["Compression"]; set => this["Compression"] = value; }
            public int Flags { get => (int)this["Flags"]; set => this["Flags"] = value; }
            public float Latency { get => (float)this["Latency"]; set => this["Latency"] = value; }
            public double LimitBytesPerMS { get => (double)this["LimitBytesPerMS"]; set => this["LimitBytesPerMS"] = value; }
            public double LimitPercentOfNet { get => (double)this["LimitPercentOfNet"]; set => this["LimitPercentOfNet"] = value; }
            public DateTime PerformanceTestDate { get => (DateTime)this["PerformanceTestDate"]; set => this["PerformanceTestDate"] = value; }
            public short Priority { get => (short)this["Priority"]; set => this["Priority"] = value; }
            public string SendIPAddress { get => this["SendIPAddress"] as string; set => this["SendIPAddress"] = value; }
            public int TimeoutSeconds { get => (int)this["TimeoutSeconds"]; set => this["TimeoutSeconds"] = value; }
            public DateTime AlterDate { get => (DateTime)this["AlterDate"]; set => this["AlterDate"] = value; }
        }
    }

    /// <summary>Defaults of agent connections.</summary>
    public static class ConnectionConfig
    {
        /// <summary>The EncryptionType new agent configs get.</summary>
        public static int DefaultConfigEncryptionType { get; set; } = 1;
    }

    /// <summary>Holds the agents' communication configuration.</summary>
    public class SPIComConfig
    {
        private readonly object m_Lock = new object();
        private DBAgentConfig m_Config = new DBAgentConfig();

        /// <summary>The version of the DBAgentConfig schema this library writes.</summary>
        public int DBSchemaVersion => 1;

        /// <summary>Takes the dataset as the whole configuration.</summary>
        public void ReplaceDataset(DBAgentConfig ds)
        {
            lock (m_Lock)
            {
                m_Config = ds;
            }
        }

        /// <summary>
        /// Merges the dataset into the configuration (rows matched by primary key). Merge
        /// failures and rows left with errors are added to errItems, made if null.
        /// </summary>
        public void UpdateConfiguration(DBAgentConfig ds, ref List<string> errItems)
        {
            List<string> errs = errItems ?? new List<string>();
            lock (m_Lock)
            {
                MergeFailedEventHandler onFailed = (s, e) => errs.Add($"{e.Table?.TableName}: {e.Conflict}");
                m_Config.MergeFailed += onFailed;
                try
                {
                    m_Config.Merge(ds, false, MissingSchemaAction.Add);
                }
                catch (ConstraintException ex)
                {
                    errs.Add(ex.Message);
                }
                finally
                {
                    m_Config.MergeFailed -= onFailed;
                }
                foreach (DataTable table in m_Config.Tables)
                {
                    foreach (DataRow row in table.GetErrors())
                    {
                        errs.Add($"{table.TableName}: {row.RowError}");
                    }
                }
            }
            errItems = errs;
        }
    }
}
