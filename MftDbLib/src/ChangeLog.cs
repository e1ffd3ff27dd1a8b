/*
 * Holds one logged change as plain data: its action type, and the table, column and key described
 * as text. It also keeps the old and new values as strings and the date and user of the change.
 */
using System;

namespace MftDbLib
  {
  /// <summary>Row of the ChangeLogs table (schema 69); ChangeId is an IDENTITY column.</summary>
  public class ChangeLog
    {
    /// <summary>
    /// This is a long, so the identity values can pass the int range; leave it unset on insert,
    /// because the IDENTITY column gets its value from the database.
    /// </summary>
    public long ChangeId { get; set; }
    public short ActionType { get; set; }
    public string TableName { get; set; }
    public string ColumnName { get; set; }
    public string ColumnType { get; set; }
    public string KeyType { get; set; }
    public string ObjectKey { get; set; }
    public string OldValue { get; set; }
    public string NewValue { get; set; }
    public int Flags { get; set; }
    public DateTime AlterDate { get; set; }
    public string AlterUser { get; set; }
    }
  }
