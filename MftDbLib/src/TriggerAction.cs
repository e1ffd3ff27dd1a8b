/*
 * Describes one step of a trigger: its sequence, type, delay, priority change, optional text,
 * source and destination agent paths, two Guid and two long slots, and two flag words. ToString
 * always writes five lines, then one more for each of ActionText, SourcePath and DestPath that is
 * non-empty. The interface Id reads and writes TriggerActionId.
 */
using System;
using System.Text;
using SPIStdEnumLib;

namespace MftDbLib
  {
  public class TriggerAction : IIdentifier<Guid>
    {
    public Guid TriggerActionId { get; set; }
    public Guid TriggerId { get; set; }
    public string ActionName { get; set; }
    public string ActionDescription { get; set; }
    public string ActionText { get; set; }
    public bool IsBusy { get; set; }
    public short ActionSeq { get; set; }
    public short ActionType { get; set; }
    public short ActionDelay { get; set; }
    public short PriorityAdjust { get; set; }
    public int SourceAgentId { get; set; }
    public string SourcePath { get; set; }
    public int DestAgentId { get; set; }
    public string DestPath { get; set; }
    public Guid GuidId1 { get; set; }
    public Guid GuidId2 { get; set; }
    public long BigIntId1 { get; set; }
    public long BigIntId2 { get; set; }
    public int Flags { get; set; }
    public int Flags2 { get; set; }

    public short AlterHubId { get; set; }

    public DateTime AlterDate { get; set; }

    public string AlterUser { get; set; }
    public virtual Trigger Trigger { get; set; }

    Guid IIdentifier<Guid>.Id
      {
      get { return this.TriggerActionId; }
      set { this.TriggerActionId = value; }
      }

    public override String ToString()
      {
      StringBuilder sb = new StringBuilder(2048);

      sb.AppendFormat("TriggerAction ActionName={0}", ActionName);
      sb.AppendFormat(", TriggerActionId={0}, TriggerId={1}", TriggerActionId, TriggerId);

      sb.AppendLine();
      sb.Append("    ");
      sb.AppendFormat("IsBusy={0}", IsBusy);
      // ActionType is printed as a raw number; only the two flag words go through enum casts.
      sb.AppendFormat(", ActionType={0}", ActionType);
      // ActionSeq is a short, so n0 never shows a separator beyond 32,767 and prints negatives
      // with a sign.
      sb.AppendFormat(", ActionSeq={0:n0}", ActionSeq);
      sb.AppendFormat(", ActionDescription={0}", ActionDescription);

      sb.AppendLine();
      sb.Append("    ");
      sb.AppendFormat("GuidId1={0}", GuidId1);
      sb.AppendFormat(", GuidId2={0}", GuidId2);
      sb.AppendFormat(", BigIntId1={0:n0}", BigIntId1);
      sb.AppendFormat(", BigIntId2={0:n0}", BigIntId2);

      sb.AppendLine();
      sb.Append("    ");
      sb.AppendFormat("ActionDelay={0:n0}", ActionDelay);
      sb.AppendFormat(", PriorityAdjust={0:n0}", PriorityAdjust);
      // Flags and Flags2 are cast to two different enum types, so one bit value can print under
      // different names in each.
      sb.AppendFormat(", Flags={0}", (MFTEnums.TriggerAction_Flags)Flags);

      sb.AppendLine();
      sb.Append("    ");
      sb.AppendFormat("Flags2={0}", (MFTEnums.TriggerAction_Flags2)Flags2);
      sb.AppendFormat(", AlterHubId={0:n0}", AlterHubId);
      sb.AppendFormat(", AlterDate={0:yyyy-MM-dd HH:mm:ss}", AlterDate);
      sb.AppendFormat(", AlterUser={0}", AlterUser);

      if((ActionText ?? String.Empty).Length > 0)
        {
        sb.AppendLine();
        sb.Append("    ");
        sb.AppendFormat("ActionText={0}", ActionText);
        }

      // The agent id prints only together with a non-empty path. For example, SourceAgentId=5 with
      // a null SourcePath adds no source line.
      if((SourcePath ?? String.Empty).Length > 0)
        {
        sb.AppendLine();
        sb.Append("    ");
        sb.AppendFormat("SourceAgentId={0:n0}", SourceAgentId);
        sb.AppendFormat(", SourcePath={0}", SourcePath);
        }

      // The same rule applies to the destination: DestAgentId is hidden whenever DestPath is null
      // or empty.
      if((DestPath ?? String.Empty).Length > 0)
        {
        sb.AppendLine();
        sb.Append("    ");
        sb.AppendFormat("DestAgentId={0:n0}", DestAgentId);
        sb.AppendFormat(", DestPath={0}", DestPath);
        }

      return sb.ToString();
      }
    }
  }
