/*
 * Holds one checkpoint for a RootPath within a RootGroup, with its journal id, USN position, file
 * state instance and last journal event time, and formats it for logs.
 */
using System;
using System.Text;
using SPIStdEnumLib;


namespace MftDbLib
{
	public class RootCheckpoint : IIdentifier<(int, Guid)>
	{
		public int RootGroupId { get; set; }
		public Guid RootPathId { get; set; }
		public long JournalId { get; set; }
		public long USNCheckpoint { get; set; }
		public long FileStateInstanceId { get; set; }
		public DateTime LastJournalEventTime { get; set; }
		public int Flags { get; set; }

		public virtual RootPath RootPath { get; set; }


		(int, Guid) IIdentifier<(int, Guid)>.Id
		{
			// The key pairs RootGroupId with RootPathId; the setter unpacks the tuple into both
			// properties.
			get { return (RootGroupId, RootPathId); }
			set { (RootGroupId, RootPathId) = value; }
		}


		public override string ToString()
		{
			var sb = new StringBuilder(2048);

			// JournalId and USNCheckpoint print as hexadecimal with no padding, so 255 shows as
			// 0xff.
			sb.AppendFormat("RootCheckpoint RootGroupId={0:n0}, RootPathId={1}, JournalId=0x{2:x}"
				, this.RootGroupId, this.RootPathId, this.JournalId);

			sb.Append(Environment.NewLine);
			sb.Append("    ");

			sb.AppendFormat("USNCheckpoint=0x{0:x}"
				, this.USNCheckpoint);
			sb.AppendFormat(", LastJournalEventTime.ToLocalTime={0:yyyy-MM-dd HH:mm:ss}"
				, this.LastJournalEventTime.ToLocalTime());

			sb.Append(Environment.NewLine);
			sb.Append("    ");

			sb.AppendFormat("FileStateInstanceId={0:n0}"
				, this.FileStateInstanceId);
			// Flags prints as RootCheckpoint_Flags with no masking.
			sb.AppendFormat(", Flags={0}"
				, (MFTEnums.RootCheckpoint_Flags)this.Flags);

			return sb.ToString();
		}
	}
}
