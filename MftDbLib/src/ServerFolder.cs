/*
 * Holds a server folder record with its own and its parent's id, a type byte, name, description,
 * flags and change-tracking fields, plus a set of related servers. ToString renders these as a
 * three-line summary.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MftDbLib
{
	public class ServerFolder : IIdentifier<Guid>
	{
		/// <summary>
		/// Servers starts as an empty set so additions need no null check.
		/// </summary>
		public ServerFolder()
		{
			Servers = new HashSet<Server>();
		}

		public Guid ServerFolderId { get; set; }

		public Guid ParentServerFolderId { get; set; }

		public Byte FolderType { get; set; }

		public string FolderName { get; set; }

		public string FolderDescription { get; set; }

		public int Flags { get; set; }

		public Int16 AlterHubId { get; set; }

		public DateTime AlterDate { get; set; }

		public string AlterUser { get; set; }

		public virtual ICollection<Server> Servers { get; set; }

		Guid IIdentifier<Guid>.Id { get { return ServerFolderId; } set { ServerFolderId = value; } }

		// ============================================================
		public override System.String ToString()
		{
			StringBuilder sb = new StringBuilder(2048);
			sb.AppendFormat("ServerFolder ServerFolderId={0}", ServerFolderId);
			sb.AppendFormat(", FolderType={0}", FolderType);
			sb.AppendFormat(", FolderName={0}", FolderName);
			sb.Append(Environment.NewLine);
			sb.Append("    ");
			sb.AppendFormat("FolderDescription={0}", FolderDescription);
			sb.Append(Environment.NewLine);
			sb.Append("    ");
			// Unlike the other records, the change-tracking fields here follow the parent id, with
			// AlterHubId after the user. FolderType and Flags print as raw numbers.
			sb.AppendFormat("ParentServerFolderId={0}", ParentServerFolderId);
			sb.AppendFormat(", AlterDate={0:yyyy-MM-dd HH:mm:ss}", AlterDate);
			sb.AppendFormat(", AlterUser={0}", AlterUser);
			sb.AppendFormat(", AlterHubId={0}", AlterHubId);
			sb.AppendFormat(", Flags={0}", Flags);

			return sb.ToString();
		}
	}
}
