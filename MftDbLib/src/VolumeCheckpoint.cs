/*
 * Stores a volume's journal position for one root path, keyed by the pair of VolumeId and
 * RootPathId through the interface Id. ToString writes three lines. It shows the journal id and
 * USN checkpoint in hex, converts the last event time to local time, and prints Flags as a plain
 * integer.
 */
using System;
using System.Text;

namespace MftDbLib
  {
  public class VolumeCheckpoint : IIdentifier<(Int32 VolumeId, Guid RootPathId)>
  {
    public int VolumeId { get; set; }
    public System.Guid RootPathId { get; set; }
    public long JournalId { get; set; }
    public long USNCheckpoint { get; set; }
    public long FileStateInstanceId { get; set; }
    public long LastFileInstanceId { get; set; }
    public System.DateTime LastJournalEventTime { get; set; }
    public int Flags { get; set; }

    public virtual Volume Volume { get; set; }

    (Int32 VolumeId, Guid RootPathId) IIdentifier<(Int32 VolumeId, Guid RootPathId)>.Id
      {
      get { return (this.VolumeId, this.RootPathId); }
      // The setter deconstructs the tuple so both key parts change together.
      set => (this.VolumeId, this.RootPathId) = value;
      }

    public override String ToString()
      {
      StringBuilder sb = new StringBuilder(2048);
      // The x format shows a negative long as its two's-complement bits, so -1 prints as
      // 0xffffffffffffffff and 255 as 0xff.
      sb.AppendFormat("VolumeCheckpoint VolumeId={0:n0}, RootPathId={1}, JournalId=0x{2:x}"
                      , VolumeId, RootPathId, JournalId);

      sb.AppendLine();
      sb.Append("    ");
      sb.AppendFormat("USNCheckpoint=0x{0:x}", USNCheckpoint);
      sb.AppendFormat(", LastJournalEventTime.ToLocalTime={0:yyyy-MM-dd HH:mm:ss}"
                      , LastJournalEventTime.ToLocalTime());

      sb.AppendLine();
      sb.Append("    ");
      sb.AppendFormat("FileStateInstanceId={0:n0}", FileStateInstanceId);
      sb.AppendFormat(", LastFileInstanceId={0:n0}", LastFileInstanceId);
      // Flags has no enum cast here, so it prints as a decimal number.
      sb.AppendFormat(", Flags={0}", Flags);

      return sb.ToString();
      }
    }
  }
