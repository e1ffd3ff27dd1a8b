using System;
using System.Collections.Generic;
using System.Text;
using SPIStdEnumLib;
using static SPIStdEnumLib.SPILogEnums;


namespace MftDbLib
{
	/// <summary>
	/// DTO for the Queued_Action table
	/// </summary>
	public class QueuedAction : IIdentifier<(long, int)>
	{
		/// <summary>VolumeId of source of archive copy</summary>
		public int SourceVolumeId { get; set; }

		/// <summary>DestVolumeId is VolumeId of destiation of copy</summary>
		public int DestVolumeId { get; set; }

		/// <summary>SourceParentFolderId is FileId of Parent Folder of the source file</summary>
		public long SourceParentFolderId { get; set; }

		/// <summary>SourceFileId is FileId for the copy source.</summary>
		/// <remarks>Delete's don't have a source file.</remarks>
		public long SourceFileId { get; set; }

		/// <summary>FileInstanceId of the source file</summary>
		public long SourceInstanceId { get; set; }

		/// <summary>FileId of the new archive file, created upon completion of the copy</summary>
		public long SourceNewFileId { get; set; }

		/// <summary>DestParentFolderId is FileId of Parent Folder of the copy dest file</summary>
		public long DestParentFolderId { get; set; }

		/// <summary>DestFileId is FileId for and Archive dest or MFT deletion target</summary>
		public long DestFileId { get; set; }

		/// <summary>FileInstanceId of the archive destination file</summary>
		public long DestInstanceId { get; set; }

		/// <summary>FileId of the new archive file, created upon completion of the copy</summary>
		public long DestNewFileId { get; set; }

		/// <summary>QueuedBytes is Total copy bytes, or MFT deletion credit.</summary>
		public long QueuedBytes { get; set; }

		/// <summary>SourceRootPathId identifies the source of an archive copy.</summary>
		public Guid SourceRootPathId { get; set; }

		/// <summary>DestRootPathId identifies the destination for an archive copy, MFT delete target.</summary>
		public Guid DestRootPathId { get; set; }

		/// <summary>Link back to GUI rule in RuleSetId that caused this QueuedAction.</summary>
		public Guid RuleSetId { get; set; }

		/// <summary>Link back to GUI rule RuleId that caused this QueuedAction.</summary>
		public Guid RuleId { get; set; }

		/// <summary>When greater than zero, tells RmtDrop to use a different Archive folder.</summary>
		public int DestArchiveNumber { get; set; }

		/// <summary>
		/// For distributed execution. The hubId that is busy processing this file,
		/// or zero when available for pickup.
		/// </summary>
		public short BusyHubId { get; set; }

		/// <summary>Controls descending sequence bias in the QueuedAction_Next dataset prorcedure.</summary>
		public short RetryCount { get; set; }

		/// <summary>Controls ascending sequence bias in the QueuedAction_Next dataset prorcedure.</summary>
		public byte Priority { get; set; }

		public byte ActionCode { get; set; }

		public DateTime WhenToProcess { get; set; }

		/// <summary>Time of the trigger event.</summary>
		public DateTime TriggerEventDate { get; set; }

		/// <summary>See enum QueuedAction_Flags.</summary>
		public int Flags { get; set; }

		public virtual RootPath RootPath { get; set; }


		(long, int) IIdentifier<(long, int)>.Id
		{
			// The identity is the pair (DestFileId, DestArchiveNumber), so one destination file
			// can hold one queued row per archive number.
			get { return (DestFileId, DestArchiveNumber); }
			// Assigning the identity overwrites both key columns together through tuple
			// deconstruction.
			set { (DestFileId, DestArchiveNumber) = value; }
		}


		/// <summary>
		/// Builds a fresh value-type key on each read, so changing the returned key never alters
		/// this row.
		/// </summary>
		public QueuedActionKey Key
		{
			get 
			{
				return new QueuedActionKey()
				{
					DestFileId = this.DestFileId,
					DestArchiveNumber = this.DestArchiveNumber,
				};
			}
		}

		public override string ToString()
		{
			var sb = new StringBuilder(2048);

			sb.AppendFormat("QueuedAction ActionCode={0}", (MFTEnums.QueuedAction_ActionCodes)this.ActionCode);
			sb.AppendFormat(", Priority={0}", this.Priority);
			// WhenToProcess is converted with ToLocalTime before printing, while TriggerEventDate
			// below is printed as stored.
			sb.AppendFormat(", WhenToProcess.ToLocalTime={0:yyyy-MM-dd HH:mm:ss.fff}", this.WhenToProcess.ToLocalTime());

			sb.Append(Environment.NewLine);
			sb.Append("    ");
			sb.AppendFormat("DestFileId={0:n0}", this.DestFileId);
			sb.AppendFormat(", DestVolumeId={0:n0}", this.DestVolumeId);
			sb.AppendFormat(", DestParentFolderId={0:n0}", this.DestParentFolderId);
			sb.AppendFormat(", DestInstanceId={0:n0}", this.DestInstanceId);

			sb.Append(Environment.NewLine);
			sb.Append("    ");
			sb.AppendFormat("DestRootPathId={0}", this.DestRootPathId);
			sb.AppendFormat(", DestNewFileId={0:n0}", this.DestNewFileId);
			sb.AppendFormat(", DestArchiveNumber={0:n0}", this.DestArchiveNumber);

			// Source fields are written only when SourceFileId is non-zero, so rows without a
			// source file omit those two lines.
			if (this.SourceFileId != 0)
			{
				sb.Append(Environment.NewLine);
				sb.Append("    ");
				sb.AppendFormat("SourceFileId={0:n0}", this.SourceFileId);
				sb.AppendFormat(", SourceVolumeId={0:n0}", this.SourceVolumeId);
				sb.AppendFormat(", SourceParentFolderId={0:n0}", this.SourceParentFolderId);
				sb.AppendFormat(", SourceInstanceId={0:n0}", this.SourceInstanceId);

				sb.Append(Environment.NewLine);
				sb.Append("    ");
				sb.AppendFormat("SourceRootPathId={0}", this.SourceRootPathId);
				sb.AppendFormat(", SourceNewFileId={0:n0}", this.SourceNewFileId);
			}

			sb.Append(Environment.NewLine);
			sb.Append("    ");
			sb.AppendFormat("BusyHubId={0:n0}", this.BusyHubId);
			sb.AppendFormat(", RuleSetId={0}", this.RuleSetId);
			sb.AppendFormat(", RuleId={0}", this.RuleId);
			sb.AppendFormat(", QueuedBytes={0:n0}", this.QueuedBytes);

			sb.Append(Environment.NewLine);
			sb.Append("    ");
			sb.AppendFormat("RetryCount={0:n0}", this.RetryCount);
			sb.AppendFormat(", TriggerEventDate={0:yyyy-MM-dd HH:mm:ss.fff}", this.TriggerEventDate);
			// Only the bits in Mask are shown as flags; the retry reason in the upper byte is
			// decoded separately below.
			sb.AppendFormat(", Flags={0}", (MFTEnums.QueuedAction_Flags)this.Flags & MFTEnums.QueuedAction_Flags.Mask);

			// The retry reason sits in the bits above bit 24 and is shifted down to an
			// EventCategory value, e.g. a masked value of 0x03000000 becomes category 3.
			var rr = (EventCategory)((this.Flags & (int)MFTEnums.QueuedAction_Flags.RetryReasonMask) >> 24);
			if (rr != EventCategory.NONE)
				sb.AppendFormat(", RetryReason={0}", rr);

			return sb.ToString();
		}
	}

	/// <summary>
	/// DTO class to encapsulate the key to the Queued_Values table.
	/// </summary>
	public struct QueuedActionKey : IComparer<QueuedActionKey>, IEquatable<QueuedActionKey>
	{
		public long DestFileId { get; set; }
		public int DestArchiveNumber { get; set; }


		public override string ToString()
		{
			return string.Format("QueuedActionKey.DestFileId={0:n0}, QueuedActionKey.DestArchiveNumber={1:n0}"
				, this.DestFileId
				, this.DestArchiveNumber
				);
		}


		/// <summary>
		/// Two keys are equal only when both fields match.
		/// </summary>
		public bool Equals(QueuedActionKey other)
		{
			return (this.DestFileId == other.DestFileId
				&& this.DestArchiveNumber == other.DestArchiveNumber);
		}


		public int GetHashCode(QueuedActionKey obj)
		{
			// Adding the two fields before hashing lets different keys collide, e.g. (10, 1) and
			// (9, 2) both hash the sum 11; equality still tells them apart.
			return (obj.DestFileId + obj.DestArchiveNumber).GetHashCode();
		}


		/// <summary>
		/// Orders by DestFileId first and uses DestArchiveNumber only to break ties.
		/// </summary>
		public int Compare(QueuedActionKey x, QueuedActionKey y)
		{
			int i = 0;

			i = x.DestFileId.CompareTo(y.DestFileId);
			if (i == 0)
				i = x.DestArchiveNumber.CompareTo(y.DestArchiveNumber);

			return i;
		}
	}
}
