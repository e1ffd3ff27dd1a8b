/*
 * Holds one recently opened database's connection and hub details as plain settable properties,
 * and renders it for display as its SQL instance and database name.
 */
using System;

namespace MftDbLib
{
    /// <summary>
    /// One recently opened database, as listed in DbMRUList from a DBConfig row.
    /// </summary>
    public class DbMRUItem
    {
        public string DatabaseName { get; set; }
        public Guid DBConfigId { get; set; }
        public short HubId { get; set; }
        public string HubName { get; set; }
        public DateTime LastAccess { get; set; }
        public int Ordinal { get; set; }
        public string Register1 { get; set; }
        public string Register2 { get; set; }
        public bool SqlOnlyForHub { get; set; }
        public string SQLInstanceName { get; set; }

        public override string ToString()
        {
            // For example, instance "SRV1" and database "Mft" give "SRV1, Database=Mft"; a null
            // part concatenates as empty text.
            return SQLInstanceName + ", Database=" + DatabaseName;
        }
    }
}
