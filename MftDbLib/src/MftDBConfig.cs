/*
 * A typed DataSet written by hand with a single table, DBConfig, keyed by a Guid. Its row class
 * wraps the untyped cells in typed properties. The constructor builds the table and adds it, so
 * DBConfig and Tables["DBConfig"] are the same object. New rows go through NewDBConfigRow and
 * NewRowFromBuilder, so every row is a DBConfigRow. The dataset and table names become element
 * names when written with WriteXml, as Program does.
 */
using System;
using System.Data;

namespace MftDbLib
{
    /// <summary>
    /// The database configuration file (MFTDbConfig.xml): one DBConfig row per database this
    /// computer has opened.
    /// </summary>
    public class MftDBConfig : DataSet
    {
        public MftDBConfig()
        {
            // This is the root element name of the XML written, so renaming it changes the file's
            // format.
            DataSetName = "MftDBConfig";
            DBConfig = new DBConfigDataTable();
            Tables.Add(DBConfig);
        }

        public DBConfigDataTable DBConfig { get; }

        public class DBConfigDataTable : TypedTableBase<DBConfigRow>
        {
            public DBConfigDataTable()
            {
                TableName = "DBConfig";
                // The column is kept in a local so that it can become the primary key at the end
                // of the constructor.
                DataColumn id = Columns.Add("DBConfigId", typeof(Guid));
                Columns.Add("DatabaseName", typeof(string));
                Columns.Add("SQLInstanceName", typeof(string));
                Columns.Add("FailoverPartner", typeof(string));
                Columns.Add("HubId", typeof(short));
                Columns.Add("HubName", typeof(string));
                // In Utc mode, LastAccess is stored and written as UTC; Program fills it from
                // DateTime.UtcNow.
                Columns.Add("LastAccess", typeof(DateTime)).DateTimeMode = DataSetDateTime.Utc;
                Columns.Add("Register1", typeof(string));
                Columns.Add("Register2", typeof(string));
                Columns.Add("SqlOnlyForHub", typeof(bool));
                Columns.Add("Flags", typeof(int));
                Columns.Add("CertFindType", typeof(int));
                Columns.Add("CertMatchValue", typeof(string));
                // Because of this key, Rows.Add throws for a row whose DBConfigId is null or
                // already in the table; the other columns allow null.
                PrimaryKey = new[] { id };
            }

            public DBConfigRow NewDBConfigRow()
            {
                // The cast holds because NewRowFromBuilder makes every row of this table a
                // DBConfigRow.
                return (DBConfigRow)NewRow();
            }

            public void AddDBConfigRow(DBConfigRow row)
            {
                // This throws on a missing or duplicate DBConfigId, and the row is then not added.
                Rows.Add(row);
            }

            /// <summary>
            /// This must name the same type that NewRowFromBuilder returns, since the table makes
            /// its row arrays with it.
            /// </summary>
            protected override Type GetRowType()
            {
                return typeof(DBConfigRow);
            }

            /// <summary>
            /// NewRow and the loading of rows both come through here, so rows read back from XML
            /// are DBConfigRow too.
            /// </summary>
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new DBConfigRow(builder);
            }
        }

        /// <summary>
        /// Reading a null value column throws, as in a generated typed DataSet: test it with its
        /// IsXNull method first. A null string column reads as null.
        /// </summary>
        public class DBConfigRow : DataRow
        {
            /// <summary>
            /// The constructor is internal, so code outside this assembly gets rows only from the
            /// table.
            /// </summary>
            internal DBConfigRow(DataRowBuilder builder)
                : base(builder)
            {
            }

            public Guid DBConfigId { get => (Guid)this["DBConfigId"]; set => this["DBConfigId"] = value; }
            public string DatabaseName { get => this["DatabaseName"] as string; set => this["DatabaseName"] = value; }
            public string SQLInstanceName { get => this["SQLInstanceName"] as string; set => this["SQLInstanceName"] = value; }
            public string FailoverPartner { get => this["FailoverPartner"] as string; set => this["FailoverPartner"] = value; }
            public short HubId { get => (short)this["HubId"]; set => this["HubId"] = value; }
            public string HubName { get => this["HubName"] as string; set => this["HubName"] = value; }
            /// <summary>
            /// There is no IsLastAccessNull, so reading LastAccess on a row where it was never set
            /// throws with no way to test it first.
            /// </summary>
            public DateTime LastAccess { get => (DateTime)this["LastAccess"]; set => this["LastAccess"] = value; }
            public string Register1 { get => this["Register1"] as string; set => this["Register1"] = value; }
            public string Register2 { get => this["Register2"] as string; set => this["Register2"] = value; }
            public bool SqlOnlyForHub { get => (bool)this["SqlOnlyForHub"]; set => this["SqlOnlyForHub"] = value; }
            public int Flags { get => (int)this["Flags"]; set => this["Flags"] = value; }
            public int CertFindType { get => (int)this["CertFindType"]; set => this["CertFindType"] = value; }
            public string CertMatchValue { get => this["CertMatchValue"] as string; set => this["CertMatchValue"] = value; }

            /// <summary>
            /// Only these six columns have a null test. DBConfigId is the key and cannot be null
            /// once the row is added, while LastAccess has no test at all.
            /// </summary>
            public bool IsHubIdNull() => IsNull("HubId");
            public bool IsHubNameNull() => IsNull("HubName");
            public bool IsSqlOnlyForHubNull() => IsNull("SqlOnlyForHub");
            public bool IsFlagsNull() => IsNull("Flags");
            public bool IsCertFindTypeNull() => IsNull("CertFindType");
            public bool IsCertMatchValueNull() => IsNull("CertMatchValue");
        }
    }
}
