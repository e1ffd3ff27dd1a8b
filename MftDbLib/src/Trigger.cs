/*
 * Describes a named trigger in a trigger event group with its ordered actions. The constructor
 * starts TriggerActions as an empty set. The group link exists both as TriggerEventGroupId and as
 * a navigation property. ToString writes three lines: identity, state, and flags with alteration
 * details. The interface Id reads and writes TriggerId.
 */
using System;
using System.Collections.Generic;
using System.Text;
using SPIStdEnumLib;

namespace MftDbLib
  {
  public class Trigger : IIdentifier<Guid>
    {
    public Trigger()
        {
        this.TriggerActions = new HashSet<TriggerAction>();
        }

        public Guid TriggerId { get; set; }
        public Guid TriggerEventGroupId { get; set; }
        public string TriggerName { get; set; }
        public string TriggerDescription { get; set; }
        public short TriggerType { get; set; }
        public bool IsSignaled { get; set; }
        public int Flags { get; set; }
        public short AlterHubId { get; set; }
        public System.DateTime AlterDate { get; set; }
        public string AlterUser { get; set; }

        public virtual ICollection<TriggerAction> TriggerActions { get; set; }
        public virtual TriggerEventGroup TriggerEventGroup { get; set; }

        Guid IIdentifier<Guid>.Id
          {
          get { return this.TriggerId; }
          set { this.TriggerId = value; }
          }

    public override String ToString()
      {
      StringBuilder sb = new StringBuilder(2048);

      sb.AppendFormat("Trigger TriggerName={0}", TriggerName);
      sb.AppendFormat(", TriggerId={0}", TriggerId);
      sb.AppendFormat(", TriggerEventGroupId={0}", TriggerEventGroupId);

      sb.AppendLine();
      sb.Append("    ");
      sb.AppendFormat("IsSignaled={0}", IsSignaled);
      // TriggerType is printed as its raw number, unlike Flags, which goes through an enum cast.
      sb.AppendFormat(", TriggerType={0}", TriggerType);
      sb.AppendFormat(", TriggerDescription={0}", TriggerDescription);

      sb.AppendLine();
      sb.Append("    ");
      // Set bits are shown by their enum names; bits with no name make the value print as a
      // number.
      sb.AppendFormat("Flags={0}", (MFTEnums.Trigger_Flags)Flags);
      sb.AppendFormat(", AlterHubId={0:n0}", AlterHubId);
      sb.AppendFormat(", AlterDate={0:yyyy-MM-dd HH:mm:ss}", AlterDate);
      sb.AppendFormat(", AlterUser={0}", AlterUser);

      return sb.ToString();
      }
    }
  }
