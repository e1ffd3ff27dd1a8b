/*
 * Groups trigger events and the triggers that share its TriggerEventGroupId. The constructor
 * starts both collections as empty sets so either can be added to at once. ToString writes two
 * lines: name, description and id, then flags and alteration details. The interface Id reads and
 * writes TriggerEventGroupId.
 */
using System;
using System.Collections.Generic;
using System.Text;
using SPIStdEnumLib;

namespace MftDbLib
  {
  public class TriggerEventGroup : IIdentifier<Guid>
    {
  public TriggerEventGroup()
      {
      this.TriggerEvents = new HashSet<TriggerEvent>();
      this.Triggers = new HashSet<Trigger>();
      }

        public Guid TriggerEventGroupId { get; set; }
        public string GroupName { get; set; }
        public string GroupDescription { get; set; }
        public int Flags { get; set; }
        public short AlterHubId { get; set; }
        public System.DateTime AlterDate { get; set; }
        public string AlterUser { get; set; }

        public virtual ICollection<TriggerEvent> TriggerEvents { get; set; }
        public virtual ICollection<Trigger> Triggers { get; set; }

        Guid IIdentifier<Guid>.Id
          {
          get { return this.TriggerEventGroupId; }
          set { this.TriggerEventGroupId = value; }
          }

    public override String ToString()
      {
      StringBuilder sb = new StringBuilder(2048);

      sb.AppendFormat("TriggerEventGroup GroupName={0}", GroupName);
      sb.AppendFormat(", GroupDescription={0}", GroupDescription);
      sb.AppendFormat(", TriggerEventGroupId={0}", TriggerEventGroupId);

      sb.AppendLine();
      sb.Append("    ");
      // The cast shows named flag bits; a value with unnamed bits prints as a number.
      sb.AppendFormat("Flags={0}", (MFTEnums.TriggerEventGroup_Flags)Flags);
      // AlterHubId is a short, so n0 prints 1200 as 1,200 in en-US.
      sb.AppendFormat(", AlterHubId={0:n0}", AlterHubId);
      sb.AppendFormat(", AlterDate={0:yyyy-MM-dd HH:mm:ss}", AlterDate);
      sb.AppendFormat(", AlterUser={0}", AlterUser);

      return sb.ToString();
      }
    }
  }
