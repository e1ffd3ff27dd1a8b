/*
 * Holds one row of the Queued_StateScan table, keyed by the StateScanId Guid. The protobuf
 * contract names eight members, so RetryCount, SubfolderKey and the RuleSet navigation are left
 * out of that serialization. ToString lays the row out over four indented lines for logs, and
 * ClassSize estimates the row's size from a fixed base plus the Subfolder text.
 */
using System;
using System.Text;
using ProtoBuf;
using SPIStdEnumLib;


namespace MftDbLib
{
	/// <summary>
	/// DTO class for the Queued_StateScan table.
	/// </summary>
	[ProtoContract]
	[ProtoPartialMember(1, "StateScanId")]
	[ProtoPartialMember(2, "RuleSetId")]
	[ProtoPartialMember(3, "Subfolder")]
	[ProtoPartialMember(4, "WhenToScan")]
	[ProtoPartialMember(5, "Priority")]
	[ProtoPartialMember(6, "TriggerFileId")]
	[ProtoPartialMember(7, "BusyHubId")]
	[ProtoPartialMember(8, "Flags")]
	public class QueuedStateScan : IIdentifier<Guid>
	{
		public Guid StateScanId { get; set; }
		public Guid RuleSetId { get; set; }

		/// <remarks>Nullable</remarks>
		public string Subfolder { get; set; }

		/// <summary>Ignored</summary>
		/// <remarks>Nullable</remarks>
		public string SubfolderKey { get; set; }

		public DateTime WhenToScan { get; set; }
		public long TriggerFileId { get; set; }
		public byte Priority { get; set; }

		/// <summary>
		/// For distributed execution. The hubId that is busy processing this file,
		/// or zero when available for pickup.
		/// </summary>
		public short BusyHubId { get; set; }
		public int Flags { get; set; }
		public short RetryCount { get; set; }

		public virtual RuleSet RuleSet { get; set; }


		Guid IIdentifier<Guid>.Id
		{
			get { return this.StateScanId; }
			set { this.StateScanId = value; }
		}


		public override string ToString()
		{
			var sb = new StringBuilder(2048);

			sb.AppendFormat("QueuedStateScan StateScanId={0}", this.StateScanId);
			sb.AppendFormat(", RuleSetId={0}", this.RuleSetId);

			sb.Append(Environment.NewLine);
			sb.Append("    ");
			sb.AppendFormat("BusyHubId={0:n0}", this.BusyHubId);
			sb.AppendFormat(", Priority={0:n0}", this.Priority);
			sb.AppendFormat(", TriggerFileId={0:n0}", this.TriggerFileId);
			sb.AppendFormat(", RetryCount={0:n0}", this.RetryCount);

			sb.Append(Environment.NewLine);
			sb.Append("    ");
			sb.AppendFormat("Subfolder={0}", this.Subfolder);

			sb.Append(Environment.NewLine);
			sb.Append("    ");
			sb.AppendFormat("WhenToScan.ToLocalTime={0:yyyy-MM-dd HH:mm:ss}", this.WhenToScan.ToLocalTime());
			sb.AppendFormat(", Flags={0}", (MFTEnums.QueuedStateScan_Flags)this.Flags & MFTEnums.QueuedStateScan_Flags.Mask);

			sb.AppendFormat(", ScanReason={0}", (MFTEnums.QueuedFolderScan_Flags)this.Flags & MFTEnums.QueuedFolderScan_Flags.ScanReasonMask);

			// The retry reason is the RetryReasonMask bits of Flags shifted down 24 bits into an
			// EventCategory; for example, masked bits of 0x03000000 give category 3, and nothing
			// is appended when the result is NONE.
			var rr = (SPILogEnums.EventCategory)((this.Flags & (int)MFTEnums.QueuedStateScan_Flags.RetryReasonMask) >> 24);
			if (rr != SPILogEnums.EventCategory.NONE)
				sb.AppendFormat(", RetryReason={0}", rr);

			return sb.ToString();
		}


		/// <summary>
		/// For IDataDaoInstance.
		/// Due to variable string lengths, QueuedStateScan does not have a fixed length database key.
		/// </summary>
		public int ClassSize
		{
			// The fixed part is 56 + 12 + 8 + 8 + 32 = 116, plus two bytes for each character of
			// Subfolder and one extra character, with a null Subfolder counted as empty; a
			// 10-character Subfolder gives 116 + (11 << 1) = 138.
			get { return (56 + 12 + 8 + 8 + 32) + (((this.Subfolder ?? string.Empty).Length + 1) << 1); }
		}
	}
}
