using System;
using System.Text;

using ProtoBuf;
using SPIStdEnumLib;


namespace MftDbLib
{
	/// <summary>
	/// DTO class for the QueuedFolderScan table.
	/// </summary>
	[ProtoContract]
	[ProtoPartialMember(1, "FolderScanId")]
	[ProtoPartialMember(2, "VolumeId")]
	[ProtoPartialMember(3, "WhenToScan")]
	[ProtoPartialMember(4, "BusyHubId")]
	[ProtoPartialMember(5, "Priority")]
	[ProtoPartialMember(6, "Flags")]
	[ProtoPartialMember(7, "VolScanPath")]
	public class QueuedFolderScan : IIdentifier<Guid>
	{
		public Guid FolderScanId { get; set; }
		public int VolumeId { get; set; }
		public string VolScanPath { get; set; }

		public DateTime WhenToScan { get; set; }

		public Guid RuleSetId { get; set; }

		/// <summary>
		/// For distributed execution. The hubId that is busy processing this file,
		/// or zero when available for pickup.
		/// </summary>
		public short BusyHubId { get; set; }
		public short RetryCount { get; set; }
		public byte Priority { get; set; }
		public int Flags { get; set; }

		// Ignored columns
		public string VolScanPathKey { get; set; }
		public int RootGroupId { get; set; }

		public virtual Volume Volume { get; set; }


		/// <summary>
		/// The identity is the FolderScanId Guid, which the protobuf contract above lists with
		/// VolumeId, the scan path and the scheduling fields.
		/// </summary>
		Guid IIdentifier<Guid>.Id
		{
			get { return this.FolderScanId; }
			set { this.FolderScanId = value; }
		}


		public override string ToString()
		{
			var sb = new StringBuilder(2048);

			sb.AppendFormat("QueuedFolderScan VolumeId={0:n0}", this.VolumeId);
			sb.AppendFormat(", RootGroupId={0:n0}", this.RootGroupId);
			sb.AppendFormat(", VolScanPath={0}", this.VolScanPath);
			sb.AppendFormat(", FolderScanId={0}", this.FolderScanId);

			sb.Append(Environment.NewLine);
			sb.Append("    ");
			sb.AppendFormat("BusyHubId={0:n0}", this.BusyHubId);
			sb.AppendFormat(", RuleSetId={0}", this.RuleSetId);

			sb.Append(Environment.NewLine);
			sb.Append("    ");
			sb.AppendFormat("Priority={0:n0}", this.Priority);
			sb.AppendFormat(", WhenToScan.ToLocalTime={0:yyyy-MM-dd HH:mm:ss}", this.WhenToScan.ToLocalTime());
			sb.AppendFormat(", Flags={0}", (MFTEnums.QueuedFolderScan_Flags)this.Flags & MFTEnums.QueuedFolderScan_Flags.Mask);

			sb.Append(Environment.NewLine);
			sb.Append("    ");
			// The scan reason shares the Flags word with the plain flags and is read through its
			// own mask.
			sb.AppendFormat("ScanReason={0}", (MFTEnums.QueuedFolderScan_Flags)this.Flags & MFTEnums.QueuedFolderScan_Flags.ScanReasonMask);

			// The retry reason is stored in the bits above bit 24 of Flags and is shifted down to
			// an EventCategory.
			var rr = (SPILogEnums.EventCategory)((this.Flags & (int)MFTEnums.QueuedFolderScan_Flags.RetryReasonMask) >> 24);
			if (rr != SPILogEnums.EventCategory.NONE)
				sb.AppendFormat(", RetryReason={0}", rr);

			sb.AppendFormat(", RetryCount={0:n0}", this.RetryCount);

			return sb.ToString();
		}


		/// <summary>
		/// For IDataDaoInstance.
		/// </summary>
		public int ClassSize
		{
			// Returns a constant 76 (48 + 12 + 16) for every instance and does not depend on the
			// length of VolScanPath.
			get { return (48 + 12 + 16); }
		}
	}
}
