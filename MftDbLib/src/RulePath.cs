/*
 * Holds a link record that pairs one rule with one root path. The record is keyed by both ids
 * together and also carries the hub, time and user of its last change. ToString renders it as a
 * two-line text summary.
 */
using System;
using System.Text;

namespace MftDbLib
{
	// ============================================================
	public class RulePath : IIdentifier<(Guid RuleId, Guid RootPathId)>
	{
		public Guid RuleId { get; set; }

		public Guid RootPathId { get; set; }

		public int Flags { get; set; }

		public Int16 AlterHubId { get; set; }

		public DateTime AlterDate { get; set; }

		public String AlterUser { get; set; }

		public virtual Rule Rule { get; set; }

		public virtual RootPath RootPath { get; set; }

		(Guid RuleId, Guid RootPathId) IIdentifier<(Guid RuleId, Guid RootPathId)>.Id
		{
			// The identifier is the pair of ids. Setting it deconstructs the tuple and overwrites
			// both key properties at once.
			get { return (RuleId, RootPathId); }
			set { (this.RuleId, this.RootPathId) = value; }
		}

		// ============================================================
		public override System.String ToString()
		{
			StringBuilder sb = new StringBuilder(2048);
			sb.AppendFormat("RulePath RuleId={0}, RootPathId={1}", RuleId, RootPathId);
			sb.Append(Environment.NewLine);

			sb.Append("    ");
			sb.AppendFormat("AlterHubId={0}", AlterHubId);
			sb.AppendFormat(", AlterDate={0:yyyy-MM-dd HH:mm:ss}", AlterDate);
			sb.AppendFormat(", AlterUser={0}", AlterUser);

			return sb.ToString();
		}
	}
}
