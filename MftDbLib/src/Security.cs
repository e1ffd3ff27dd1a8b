/*
 * Holds one security entry: a group name and SID with a permission mask, tied to a desktop folder
 * and root node type. It also carries ids for a rule set, root path, server folder, schedule and
 * server. Only the desktop folder and rule set have navigation properties. ToString prints a
 * five-line summary.
 */
using System;
using System.Text;
using SPIStdEnumLib;

namespace MftDbLib
{
	public class Security : IIdentifier<Guid>
	{
		public Guid SecurityId { get; set; }

		public Guid DesktopFolderId { get; set; }

		public Guid RuleSetId { get; set; }

		public int Permissions { get; set; }

		public string GroupName { get; set; }

		public string SID { get; set; }

		public int Flags { get; set; }

		public Int16 AlterHubId { get; set; }

		public DateTime AlterDate { get; set; }

		public String AlterUser { get; set; }

		public Guid RootPathId { get; set; }

		public Guid ServerFolderId { get; set; }

		public Guid ScheduleId { get; set; }

		public Int32 ServerId { get; set; }

		public Int32 DesktopRootNodeType { get; set; }

		public virtual DesktopFolder DesktopFolder { get; set; }

		public virtual RuleSet RuleSet { get; set; }

		/// <summary>
		/// Explicit implementation: Id is visible only through IIdentifier&lt;Guid&gt; and maps to
		/// SecurityId.
		/// </summary>
		Guid IIdentifier<Guid>.Id { get { return SecurityId; } set { SecurityId = value; } }

		// ============================================================
		public override System.String ToString()
		{
			StringBuilder sb = new StringBuilder(2048);
			sb.AppendFormat("Security SecurityId={0}, DesktopFolderId={1}", SecurityId, DesktopFolderId);
			// DesktopRootNodeType is shown by enum name, or as a number if it matches none.
			sb.AppendFormat(", DesktopRootNodeType={0}", (MFTEnums.DesktopRootNodeTypes)DesktopRootNodeType);
			sb.AppendFormat(", RuleSetId={0}", RuleSetId);
			sb.Append(Environment.NewLine);

			sb.Append("    ");
			sb.AppendFormat("GroupName={0}", GroupName);
			sb.AppendFormat(", ScheduleId={0}", ScheduleId);
			sb.Append(Environment.NewLine);

			sb.Append("    ");
			sb.AppendFormat("ServerId={0:n0}", ServerId);
			sb.AppendFormat(", ServerFolderId={0}", ServerFolderId);
			sb.AppendFormat(", RootPathId={0}", RootPathId);
			sb.AppendFormat(", SID={0}", SID);
			sb.Append(Environment.NewLine);

			sb.Append("    ");
			// Permissions is decoded through the permission-flags enum to show names, while Flags
			// on the next line prints as a plain integer.
			sb.AppendFormat("Permissions={0}", (SPIEnums.PermissionGrantedFlags)Permissions);
			sb.AppendFormat(", Flags={0}", Flags);
			sb.Append(Environment.NewLine);

			sb.Append("    ");
			sb.AppendFormat("AlterHubId={0}", AlterHubId);
			sb.AppendFormat(", AlterDate={0:yyyy-MM-dd HH:mm:ss}", AlterDate);
			sb.AppendFormat(", AlterUser={0}", AlterUser);

			return sb.ToString();
		}
	}
}
