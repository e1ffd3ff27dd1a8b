/*
 * Holds a rule set record: its ids, name, description, schedule reference, ordering and priority
 * values, enable switch, two flag words and change-tracking fields. It also holds collections of
 * related statistics, queued scans, rules, security entries, root paths and alerts. The
 * constructor gives each collection an empty set. ToString turns the scalar fields into a
 * four-line summary that shows the flag words by enum name.
 */
using System;
using System.Collections.Generic;
using System.Text;
using SPIStdEnumLib;

namespace MftDbLib
{
	public class RuleSet : IIdentifier<Guid>
	{
		/// <summary>
		/// Each of the six collections starts as an empty HashSet so callers can add items without
		/// a null check. The public setters still let a caller replace them.
		/// </summary>
		public RuleSet()
		{
			JobStatistics = new HashSet<JobStatistic>();
			QueuedStateScans = new HashSet<QueuedStateScan>();
			Rules = new HashSet<Rule>();
			Securities = new HashSet<Security>();
			RootPaths = new HashSet<RootPath>();
			Alerts = new HashSet<Alert>();
		}

		public Guid RuleSetId { get; set; }

		public Guid DesktopFolderId { get; set; }

		public string RuleSetName { get; set; }

		public string RuleSetDesc { get; set; }

		public Guid ScheduleId { get; set; }

		public Int16 PriorityAdjust { get; set; }

		public Int16 RuleSetSeq { get; set; }

		public bool IsEnabled { get; set; }

		public int Flags { get; set; }

		public int Flags2 { get; set; }

		public Int16 AlterHubId { get; set; }

		public DateTime AlterDate { get; set; }

		public String AlterUser { get; set; }

		public Int32 PreferredHubId { get; set; }

		public Int32 RelationId { get; set; }

		public Int32 DbId { get; set; }

		public virtual DesktopFolder DesktopFolder { get; set; }

		public virtual ICollection<JobStatistic> JobStatistics { get; set; }

		public virtual ICollection<QueuedStateScan> QueuedStateScans { get; set; }

		public virtual ICollection<Rule> Rules { get; set; }

		public virtual ICollection<Security> Securities { get; set; }

		public virtual ICollection<RootPath> RootPaths { get; set; }

		public virtual ICollection<Alert> Alerts { get; set; }

		/// <summary>
		/// Unlike the explicit Id on the other records in these files, this one is public. Reading
		/// or writing Id on a RuleSet reads or writes RuleSetId directly.
		/// </summary>
		public Guid Id { get { return RuleSetId; } set { RuleSetId = value; } }

		// ============================================================
		public override System.String ToString()
		{
			StringBuilder sb = new StringBuilder(2048);
			sb.AppendFormat("RuleSet RuleSetId={0}, RuleSetName={1}", RuleSetId, RuleSetName);
			// n0 uses the current culture's group separator and no decimals, so a RelationId of
			// 1234567 prints as 1,234,567 under an English culture.
			sb.AppendFormat(", RelationId={0:n0}", RelationId);
			sb.AppendFormat(", RuleSetDesc={0}", RuleSetDesc);
			sb.AppendFormat(", DbId={0:n0}", DbId);
			sb.Append(Environment.NewLine);

			sb.Append("    ");
			sb.AppendFormat("IsEnabled={0}", IsEnabled);
			sb.AppendFormat(", PriorityAdjust={0:n0}", PriorityAdjust);
			sb.AppendFormat(", DesktopFolderId={0}", DesktopFolderId);
			sb.AppendFormat(", PreferredHubId={0:n0}", PreferredHubId);
			sb.Append(Environment.NewLine);

			sb.Append("    ");
			// Each flag word is cast to its own enum type so the output shows member names. A
			// value that matches no defined name prints as a number.
			sb.AppendFormat("Flags={0}", (MFTEnums.RuleSet_Flags)Flags);
			sb.AppendFormat(", Flags2={0}", (MFTEnums.RuleSet_Flags2)Flags2);
			sb.Append(Environment.NewLine);

			sb.Append("    ");
			sb.AppendFormat("RuleSetSeq={0:n0}", RuleSetSeq);
			sb.AppendFormat(", ScheduleId={0}", ScheduleId);
			sb.AppendFormat(", AlterHubId={0}", AlterHubId);
			sb.AppendFormat(", AlterDate={0:yyyy-MM-dd HH:mm:ss}", AlterDate);
			sb.AppendFormat(", AlterUser={0}", AlterUser);

			return sb.ToString();
		}

	}
}
