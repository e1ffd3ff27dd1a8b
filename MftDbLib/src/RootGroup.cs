using System;
using System.Collections.Generic;
using System.Text;
using SPIStdEnumLib;


namespace MftDbLib
{
	/// <summary>
	/// Groups RootPaths for the same Volume into separate not shared JournalId checkpoints.
	/// RootPaths with the same non-zero RootGroupId share one common JournalId and FileStateInstanceId.
	/// At least it will be common once the state has been initialized. Until then
	/// the initial values will be zero. RootGroup_Flags.Disable will be in effect.
	/// Each time a RootPath is added, initialized, or removed from the same RootGroupId.
	/// After 500 checkpoints is added, the oldest will be deleted during the safety checkpoint 
	/// in MFT MJU UsnJournal processing.
	/// 
	/// A RootGroup is created whenever two or more RootPaths share the same JournalId, and
	/// the RootPath is initialized. The RootPath that initializes it is known as the primary RootPath
	/// for the group. 
	/// </summary>
	public class RootGroup : IIdentifier<int>
	{
		/// <summary>
		/// The collection is created here so FileIdDefinitions is never null on a new instance.
		/// </summary>
		public RootGroup()
		{
			FileIdDefinitions = new HashSet<FileIdDefinition>();
		}

		public int RootGroupId { get; set; }
		public int VolumeId { get; set; }
		public int Flags { get; set; }
		public short AlterHubId { get; set; }
		public DateTime AlterDate { get; set; }
		public string AlterUser { get; set; }

		/// <summary>
		/// Ignored.
		/// </summary>
		public int DbId { get; set; }

		public virtual Volume Volume { get; set; }
		public virtual ICollection<FileIdDefinition> FileIdDefinitions { get; set; }


		/// <summary>
		/// The identity is RootGroupId alone; VolumeId is not part of the key.
		/// </summary>
		int IIdentifier<int>.Id
		{
			get { return this.RootGroupId; }
			set { this.RootGroupId = value; }
		}


		public override string ToString()
		{
			var sb = new StringBuilder(2048);

			sb.AppendFormat("RootGroup RootGroupId={0:n0}", this.RootGroupId);
			sb.AppendFormat(", VolumeId={0:n0}", this.VolumeId);
			// DbId is printed for diagnostics even though it is an ignored column.
			sb.AppendFormat(", DbId={0:n0}", this.DbId);

			sb.Append(Environment.NewLine);
			sb.Append("    ");
			sb.AppendFormat("Flags={0}", (MFTEnums.RootGroup_Flags)this.Flags);
			sb.AppendFormat(", AlterHubId={0}", this.AlterHubId);
			// AlterDate is printed as stored, with no conversion to local time.
			sb.AppendFormat(", AlterDate={0:yyyy-MM-dd HH:mm:ss}", this.AlterDate);
			sb.AppendFormat(", AlterUser={0}", this.AlterUser);

			return sb.ToString();
		}
	}
}
