/*
 * Holds one row of the Queued_ArchiveThin table, keyed by FileId alone, and formats it on one line
 * for logs.
 */
using System;
using System.Text;

using static SPIStdEnumLib.MFTEnums;


namespace MftDbLib
{
	/// <summary>
	/// DTO for the Queued_ArchiveThin table
	/// </summary>
	public class QueuedArchiveThin : IIdentifier<long>
	{
		public long FileId { get; set; }
		public Guid RootPathId { get; set; }

		public DateTime NextThinDate { get; set; }

		public int Flags { get; set; }

		public virtual RootPath RootPath { get; set; }


		/// <summary>
		/// The key is only FileId; RootPathId and NextThinDate are not part of it.
		/// </summary>
		long IIdentifier<long>.Id
		{
			get { return this.FileId; }
			set { this.FileId = value; }
		}


		public override string ToString()
		{
			var sb = new StringBuilder(2048);

			sb.AppendFormat("QueuedArchiveThin FileId={0:n0}", this.FileId);
			// NextThinDate is shifted to local time and printed without milliseconds.
			sb.AppendFormat(", NextThinDate.ToLocalTime={0:yyyy-MM-dd HH:mm:ss}", this.NextThinDate.ToLocalTime());
			sb.AppendFormat(", RootPathId={0}", this.RootPathId);
			sb.AppendFormat(", Flags={0}", (QueuedArchiveThin_Flags)this.Flags);

			return sb.ToString();
		}
	}
}
