// Stand-in for the maker's SPIDBLib, not in this repository: only the members MftDbLib calls.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SPIDBLib
{
    public static class SPIAdoNet
    {
        /// <summary>
        /// Makes every DateTime column of every table UTC (DateTimeMode Utc), so that written XML
        /// carries UTC times. Values of Local kind are converted; values of Unspecified kind are
        /// taken as UTC, the form the program stores. A column that has held data cannot change
        /// its mode, so it is replaced by a UTC column of the same name and place, and the rows
        /// are reloaded with their row states. Columns that constraints, relations or expressions
        /// use cannot be replaced and are left as they are.
        /// </summary>
        public static void ForceAllUTCTimes(DataSet ds)
        {
            bool enforce = ds.EnforceConstraints;
            ds.EnforceConstraints = false;
            try
            {
                foreach (DataTable table in ds.Tables)
                {
                    List<DataColumn> cols = new List<DataColumn>();
                    foreach (DataColumn col in table.Columns.Cast<DataColumn>().Where(c => c.DataType == typeof(DateTime) && c.DateTimeMode != DataSetDateTime.Utc).ToList())
                    {
                        try
                        {
                            col.DateTimeMode = DataSetDateTime.Utc;
                        }
                        catch (InvalidOperationException)
                        {
                            if (table.Columns.CanRemove(col))
                            {
                                cols.Add(col);
                            }
                        }
                    }
                    if (cols.Count > 0)
                    {
                        ReplaceColumns(table, cols);
                    }
                }
            }
            finally
            {
                ds.EnforceConstraints = enforce;
            }
        }

        private static void ReplaceColumns(DataTable table, List<DataColumn> cols)
        {
            var saved = table.Rows.Cast<DataRow>().Select(r => new
            {
                r.RowState,
                Original = r.HasVersion(DataRowVersion.Original) ? Values(r, DataRowVersion.Original, cols) : null,
                Current = r.HasVersion(DataRowVersion.Current) ? Values(r, DataRowVersion.Current, cols) : null
            }).ToList();
            table.Clear();
            var readOnly = new List<DataColumn>();
            foreach (DataColumn col in cols)
            {
                var utc = new DataColumn(col.ColumnName, typeof(DateTime))
                {
                    DateTimeMode = DataSetDateTime.Utc,
                    AllowDBNull = col.AllowDBNull,
                    Caption = col.Caption,
                    ColumnMapping = col.ColumnMapping,
                    Namespace = col.Namespace,
                    Prefix = col.Prefix,
                    DefaultValue = col.DefaultValue is DateTime d ? (object)ToUtc(d) : col.DefaultValue
                };
                foreach (object key in col.ExtendedProperties.Keys)
                {
                    utc.ExtendedProperties[key] = col.ExtendedProperties[key];
                }
                if (col.ReadOnly)
                {
                    readOnly.Add(utc);
                }
                int ordinal = col.Ordinal;
                table.Columns.Remove(col);
                table.Columns.Add(utc);
                utc.SetOrdinal(ordinal);
            }
            table.BeginLoadData();
            foreach (var s in saved)
            {
                if (s.RowState == DataRowState.Added)
                {
                    table.Rows.Add(s.Current);
                    continue;
                }
                DataRow row = table.LoadDataRow(s.Original, LoadOption.OverwriteChanges);
                if (s.RowState == DataRowState.Modified)
                {
                    row.ItemArray = s.Current;
                }
                else if (s.RowState == DataRowState.Deleted)
                {
                    row.Delete();
                }
            }
            table.EndLoadData();
            readOnly.ForEach(c => c.ReadOnly = true);
        }

        private static object[] Values(DataRow row, DataRowVersion version, List<DataColumn> dateCols)
        {
            DataTable table = row.Table;
            object[] values = new object[table.Columns.Count];
            for (int i = 0; i < values.Length; i++)
            {
                DataColumn col = table.Columns[i];
                object v = col.Expression.Length > 0 ? null : row[col, version];
                values[i] = v is DateTime d && dateCols.Contains(col) ? ToUtc(d) : v;
            }
            return values;
        }

        private static DateTime ToUtc(DateTime d)
        {
            return d.Kind == DateTimeKind.Local ? d.ToUniversalTime() : DateTime.SpecifyKind(d, DateTimeKind.Utc);
        }
    }
}
