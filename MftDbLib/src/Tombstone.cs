/*
 * Records a deletion through two Guid keys, two long keys, a delete type, a date and flags.
 * ToString writes two lines, casts DeleteType and Flags to enums, and shows DeleteDate in local
 * time. The interface Id reads and writes TombstoneId.
 */
using System;
using System.Text;
using SPIStdEnumLib;

namespace MftDbLib
  {
  public class Tombstone : IIdentifier<Guid>
    {
    #region fields

    public Guid TombstoneId { get; set; }
    public Guid GuidKey { get; set; }
    public Guid GuidKey2 { get; set; }
    public long BigIntKey { get; set; }
    public long BigIntKey2 { get; set; }
    public short DeleteType { get; set; }
    public DateTime DeleteDate { get; set; }
    public String Description { get; set; }
    public int Flags { get; set; }

    #endregion

    Guid IIdentifier<Guid>.Id
      {
      get { return this.TombstoneId; }
      set { this.TombstoneId = value; }
      }

    public override String ToString()
      {
      StringBuilder sb = new StringBuilder(2048);

      sb.AppendFormat("Tombstone TombstoneId={0}", TombstoneId);
      sb.AppendFormat(", GuidKey={0}", GuidKey);
      sb.AppendFormat(", GuidKey2={0}", GuidKey2);
      sb.AppendFormat(", BigIntKey={0:n0}", BigIntKey);
      sb.AppendFormat(", BigIntKey2={0:n0}", BigIntKey2);
      sb.AppendLine();
      sb.Append("    ");
      // The short is cast to the enum for display; a value with no member name prints as its
      // number.
      sb.AppendFormat("DeleteType={0}", (MFTEnums.Tombstone_DeleteTypes)this.DeleteType);
      // The quotes make an empty or null description visible as ''.
      sb.AppendFormat(", Description='{0}'", Description);
      // ToLocalTime treats a DateTime of Unspecified kind as UTC and leaves one of Local kind
      // unchanged, so the printed time depends on the Kind stored.
      sb.AppendFormat(", DeleteDate.ToLocalTime={0:yyyy-MM-dd HH:mm:ss}", DeleteDate.ToLocalTime());
      sb.AppendFormat(", Flags={0}", (MFTEnums.Tombstone_Flags)Flags);

      return sb.ToString();
      }
    }
  }
