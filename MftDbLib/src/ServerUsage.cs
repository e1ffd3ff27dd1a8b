/*
 * Holds one machine's activity counters for a day and formats them for display. The interface key
 * is the pair of UsageDate and MachineName, reachable only through an IIdentifier cast. ToString
 * writes three lines, plus a fourth only when Compares or StateScans gives a positive sum.
 */
using System;
using System.Text;

namespace MftDbLib
  {
  public class ServerUsage : IIdentifier<(DateTime UsageDateLocal, String MachineName)>
  {
    public DateTime UsageDate { get; set; }
    public string MachineName { get; set; }
    public long ItemsScanned { get; set; }
    public long ItemsAdded { get; set; }
    public long ItemsReplaced { get; set; }
    public long ItemsDeleted { get; set; }
    public long ItemsAltered { get; set; }
    public long NumFolderScans { get; set; }
    public long NumRetries { get; set; }
    public long SourceBytes { get; set; }
    public long DestinitionBytes { get; set; }
    public long BytesTransmitted { get; set; }
    public long JournalItemsRead { get; set; }
    public long Compares { get; set; }
    public long StateScans { get; set; }
    public int Flags { get; set; }

  public override String ToString()
    {
    // The 2048 figure is only the starting capacity; the builder grows if the text is longer.
    StringBuilder sb = new StringBuilder(2048);

    sb.AppendFormat("ServerUsage MachineName={0}", MachineName);
    // Only the date part is shown, so two rows from the same day print the same here.
    sb.AppendFormat(", UsageDate={0:yyyy-MM-dd}", UsageDate);
    // The n0 format adds group separators for the current culture, so 1234567 prints as 1,234,567
    // in en-US.
    sb.AppendFormat(", SourceBytes={0:n0}", SourceBytes);
    sb.AppendFormat(", DestinitionBytes={0:n0}", DestinitionBytes);
    sb.AppendFormat(", BytesTransmitted={0:n0}", BytesTransmitted);

    sb.AppendLine();
    sb.AppendFormat("    ItemsAdded={0:n0}", ItemsAdded);
    sb.AppendFormat(", ItemsReplaced={0:n0}", ItemsReplaced);
    sb.AppendFormat(", ItemsDeleted={0:n0}", ItemsDeleted);
    sb.AppendFormat(", ItemsAltered={0:n0}", ItemsAltered);
    sb.AppendFormat(", ItemsScanned={0:n0}", ItemsScanned);

    sb.AppendLine();
    sb.AppendFormat("    NumFolderScans={0:n0}", NumFolderScans);
    sb.AppendFormat(", NumRetries={0:n0}", NumRetries);
    sb.AppendFormat(", JournalItemsRead={0:n0}", JournalItemsRead);
    // Flags is shown in hex without leading zeros, so 26 prints as 0x1a.
    sb.AppendFormat(", Flags=0x{0:x}", Flags);

    // The checked sum throws OverflowException if it exceeds long.MaxValue. Compares=3 with
    // StateScans=0 gives 3 and adds the line, while both at zero skip it.
    if(checked(Compares + StateScans) > 0)
      {
      sb.AppendLine();
      sb.AppendFormat("    Compares={0:n0}", Compares);
      sb.AppendFormat(", StateScans={0:n0}", StateScans);
      }

    return sb.ToString();
    }

    (DateTime UsageDateLocal, String MachineName) IIdentifier<(DateTime UsageDateLocal, String MachineName)>.Id
      {
      get => (this.UsageDate, this.MachineName);
      // The setter splits the tuple into both properties in one step.
      set => (this.UsageDate, this.MachineName) = value;
      }
    }
  }
