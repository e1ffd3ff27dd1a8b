/*
 * Records one event inside a trigger event group: two Guid and two long slots, three timestamps, a
 * signaled state, a type and flags. ToString writes five lines and converts the three event times
 * to local time, but prints AlterDate as stored. The interface Id reads and writes TriggerEventId,
 * and the group link exists both as an id and as a navigation property.
 */
using System;
using System.Text;
using SPIStdEnumLib;

namespace MftDbLib
  {
  public class TriggerEvent : IIdentifier<Guid>
    {
    public Guid TriggerEventId { get; set; }
    public Guid TriggerEventGroupId { get; set; }
    public Guid GuidId1 { get; set; }
    public Guid GuidId2 { get; set; }
    public long BigIntId1 { get; set; }
    public long BigIntId2 { get; set; }
    public System.DateTime TriggerStartTime { get; set; }
    public System.DateTime TriggeredTime { get; set; }
    public System.DateTime FilterDate { get; set; }
    public bool IsSignaled { get; set; }
    public short TriggerEventType { get; set; }
    public string EventDescription { get; set; }
    public int Flags { get; set; }
    public short AlterHubId { get; set; }
    public System.DateTime AlterDate { get; set; }
    public string AlterUser { get; set; }

    public virtual TriggerEventGroup TriggerEventGroup { get; set; }

    Guid IIdentifier<Guid>.Id
      {
      get { return this.TriggerEventId; }
      set { this.TriggerEventId = value; }
      }

    public override String ToString()
      {
      StringBuilder sb = new StringBuilder(2048);

      sb.AppendFormat("TriggerEvent TriggerEventId={0}", TriggerEventId);
      sb.AppendFormat(", TriggerEventGroupId={0}", TriggerEventGroupId);
      sb.AppendFormat(", EventDescription={0}", EventDescription);

      sb.AppendLine();
      sb.Append("    ");
      sb.AppendFormat("GuidId1={0}", GuidId1);
      sb.AppendFormat(", GuidId2={0}", GuidId2);
      sb.AppendFormat(", BigIntId1={0:n0}", BigIntId1);
      sb.AppendFormat(", BigIntId2={0:n0}", BigIntId2);

      sb.AppendLine();
      sb.Append("    ");
      // Each ToLocalTime call treats an Unspecified-kind value as UTC. A Local-kind value is left
      // unchanged, so a stored local time is not shifted twice.
      sb.AppendFormat("TriggerStartTime.ToLocalTime={0:yyyy-MM-dd HH:mm:ss}", TriggerStartTime.ToLocalTime());
      sb.AppendFormat(", TriggeredTime.ToLocalTime={0:yyyy-MM-dd HH:mm:ss}", TriggeredTime.ToLocalTime());
      sb.AppendFormat(", FilterDate.ToLocalTime={0:yyyy-MM-dd HH:mm:ss}", FilterDate.ToLocalTime());

      sb.AppendLine();
      sb.Append("    ");
      sb.AppendFormat("IsSignaled={0}", IsSignaled);
      // TriggerEventType is printed as its raw number, not through an enum.
      sb.AppendFormat(", TriggerEventType={0}", TriggerEventType);

      sb.AppendLine();
      sb.Append("    ");
      sb.AppendFormat("Flags={0}", (MFTEnums.TriggerEvent_Flags)Flags);
      sb.AppendFormat(", AlterHubId={0:n0}", AlterHubId);
      // AlterDate is not converted, so it can appear in a different time base from the three times
      // above.
      sb.AppendFormat(", AlterDate={0:yyyy-MM-dd HH:mm:ss}", AlterDate);
      sb.AppendFormat(", AlterUser={0}", AlterUser);

      return sb.ToString();
      }
    }
  }
