/*
 * Holds one rule of a RuleSet, keyed by the RuleId Guid: a subfolder and file mask, file and
 * folder attribute masks, retry settings, size filters, date windows and two flag words. The
 * constructor gives a new Rule an empty RulePaths set, so the navigation collection starts out
 * non-null. ToString spreads the settings over several indented lines for logs and uses
 * DisplayAttributes to turn each attribute mask into readable flag names.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using SPIStdEnumLib;


namespace MftDbLib
{
	public class Rule : IIdentifier<Guid>
	{
		public Rule()
		{
			RulePaths = new HashSet<RulePath>();
		}

		public Guid RuleId { get; set; }
		public Guid RuleSetId { get; set; }
		public short RuleNumber { get; set; }

		public string SubDir { get; set; }
		public string FileMask { get; set; }

		public short Method { get; set; }
		/// <summary>
		/// The eight attribute fields are raw int bit masks; in logs each set bit is named after
		/// the matching System.IO.FileAttributes flag.
		/// </summary>
		public int IncludeAttr { get; set; }
		public int ExcludeAttr { get; set; }
		public int ForceAttrOn { get; set; }
		public int ForceAttrOff { get; set; }

		public int FolderIncludeAttr { get; set; }
		public int FolderExcludeAttr { get; set; }
		public int FolderForceAttrOn { get; set; }
		public int FolderForceAttrOff { get; set; }

		public bool DoSubs { get; set; }
		public short PriorityAdjust { get; set; }
		public short RetryBusyCount { get; set; }
		/// <summary>
		/// ToString treats RetryBusyWait as seconds, so a value of 1.5 prints as 00:00:01.5000000.
		/// </summary>
		public float RetryBusyWait { get; set; }
		public float FilterFileSize { get; set; }
		public float DeleteFileSize { get; set; }

		public Guid ArchiveRuleId { get; set; }
		public Guid SecurityRootPathId { get; set; }
		public long RestoreInstanceId { get; set; }
		public DateTime RestoreDate { get; set; }
		public DateTime DateLow { get; set; }

		public DateTime DateHigh { get; set; }
		public int RelativeMinutesLow { get; set; }
		public int RelativeMinutesHigh { get; set; }
		public int Flags { get; set; }
		public int Flags2 { get; set; }

		public short AlterHubId { get; set; }
		public DateTime AlterDate { get; set; }
		public string AlterUser { get; set; }

		public virtual ArchiveRule ArchiveRule { get; set; }
		public virtual ICollection<RulePath> RulePaths { get; set; }
		public virtual RuleSet RuleSet { get; set; }


		/// <summary>
		/// Unlike the explicit interface Id on some of the queue DTOs, this Id is public and maps
		/// straight to RuleId.
		/// </summary>
		public Guid Id
		{
			get { return this.RuleId; }
			set { this.RuleId = value; }
		}

		public override string ToString()
		{
			var sb = new StringBuilder(2048);

			sb.AppendFormat("Rule RuleId={0}, RuleNumber={1}", this.RuleId, this.RuleNumber);
			sb.AppendFormat(", RuleSetId={0}", this.RuleSetId);

			sb.Append(Environment.NewLine);
			sb.Append("    ");
			sb.AppendFormat("DoSubs={0}", this.DoSubs);
			sb.AppendFormat(", SubDir={0}", this.SubDir);
			sb.AppendFormat(", FileMask={0}", this.FileMask);

			sb.Append(Environment.NewLine);
			sb.Append("    ");
			// Method is cast to Rule_Methods; a value with no matching member prints as its
			// number.
			sb.AppendFormat("Method={0}", (MFTEnums.Rule_Methods)this.Method);
			sb.AppendFormat(", PriorityAdjust={0:n0}", this.PriorityAdjust);
			sb.AppendFormat(", ArchiveRuleId={0}", this.ArchiveRuleId);
			// DeleteFileSize uses n0, so it is rounded to a whole number with group separators
			// (1234.6 prints as 1,235 under an en-US culture), while FilterFileSize prints in the
			// default float format (1234.6).
			sb.AppendFormat(", DeleteFileSize={0:n0}", this.DeleteFileSize);
			sb.AppendFormat(", FilterFileSize={0}", this.FilterFileSize);

			sb.Append(Environment.NewLine);
			sb.Append("    ");
			sb.AppendFormat("IncludeAttr={0}", this.DisplayAttributes(this.IncludeAttr));
			sb.AppendFormat(", ExcludeAttr={0}", this.DisplayAttributes(this.ExcludeAttr));
			sb.AppendFormat(", ForceAttrOn={0}", this.DisplayAttributes(this.ForceAttrOn));
			sb.AppendFormat(", ForceAttrOff={0}", this.DisplayAttributes(this.ForceAttrOff));

			sb.Append(Environment.NewLine);
			sb.Append("    ");
			sb.AppendFormat("FolderIncludeAttr={0}", this.DisplayAttributes(this.FolderIncludeAttr));
			sb.AppendFormat(", FolderExcludeAttr={0}", this.DisplayAttributes(this.FolderExcludeAttr));
			sb.AppendFormat(", FolderForceAttrOn={0}", this.DisplayAttributes(this.FolderForceAttrOn));
			sb.AppendFormat(", FolderForceAttrOff={0}", this.DisplayAttributes(this.FolderForceAttrOff));

			sb.Append(Environment.NewLine);
			sb.Append("    ");
			sb.AppendFormat("RetryBusyCount={0:n0}", this.RetryBusyCount);
			sb.AppendFormat(", RetryBusyWait={0}", TimeSpan.FromSeconds(this.RetryBusyWait));

			sb.AppendFormat(", Flags={0}", (MFTEnums.Rule_Flags)this.Flags);
			sb.AppendFormat(", Flags2={0}", (MFTEnums.Rule_Flags2)this.Flags2);

			sb.Append(Environment.NewLine);
			sb.Append("    ");
			// RestoreDate goes through ToLocalTime, which treats an Unspecified Kind value as UTC;
			// DateLow, DateHigh and AlterDate print without conversion.
			sb.AppendFormat("RestoreDate.ToLocalTime={0:yyyy-MM-dd HH:mm:ss}", this.RestoreDate.ToLocalTime());
			sb.AppendFormat(", RestoreInstanceId={0:n0}", this.RestoreInstanceId);

			sb.Append(Environment.NewLine);
			sb.Append("    ");
			sb.AppendFormat("DateLow={0:yyyy-MM-dd HH:mm:ss}", this.DateLow);
			sb.AppendFormat(", DateHigh={0:yyyy-MM-dd HH:mm:ss}", this.DateHigh);
			sb.AppendFormat(", RelativeMinutesLow={0:n0}", this.RelativeMinutesLow);
			sb.AppendFormat(", RelativeMinutesHigh={0:n0}", this.RelativeMinutesHigh);

			sb.Append(Environment.NewLine);
			sb.Append("    ");
			sb.AppendFormat("SecurityRootPathId={0}", this.SecurityRootPathId);
			sb.AppendFormat(", AlterHubId={0}", this.AlterHubId);
			sb.AppendFormat(", AlterDate={0:yyyy-MM-dd HH:mm:ss}", this.AlterDate);
			sb.AppendFormat(", AlterUser={0}", this.AlterUser);

			return sb.ToString();
		}

		/// <summary>
		/// Casting to FileAttributes and calling ToString gives comma-separated flag names when
		/// every set bit is a defined flag, so 0x21 gives "ReadOnly, Archive". FileAttributes has
		/// no zero member, so 0 prints as "0", and a mask with an undefined bit prints as its
		/// number.
		/// </summary>
		private string DisplayAttributes(int Attributes)
		{
			return((FileAttributes)Attributes).ToString();
		}
	}
}
