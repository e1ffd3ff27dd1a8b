using System;
using System.Collections.Generic;
using System.Text;
using SPIStdEnumLib;

using static SPIStdEnumLib.MFTEnums;


namespace MftDbLib
{
	/// <summary>
	/// DTO for the Root_Path table
	/// </summary>
	public class RootPath : IIdentifier<Guid>
	{
		/// <summary>
		/// Constructor creates child type collections.
		/// Type Ignore is ignored mainly by SPIEntityHelper.EFDuplicator, so as to not duplicate children.
		/// </summary>
		public RootPath()
		{
			// Every child collection starts empty rather than null, so callers can add to them
			// without checking first.
			DelayedStateScans = new HashSet<DelayedStateScan>();
			QueuedActions = new HashSet<QueuedAction>();
			QueuedArchiveThins = new HashSet<QueuedArchiveThin>();
			RulePaths = new HashSet<RulePath>();
			RootCheckpoints = new HashSet<RootCheckpoint>();
		}

		public Guid RootPathId { get; set; }
		public Guid RuleSetId { get; set; }
		public int VolumeId { get; set; }
		public long FileId { get; set; }
		public string Path { get; set; }
		public string AltRootPath { get; set; }
		public Guid FtpProfileId { get; set; }
		public string FtpRegister1 { get; set; }
		public string FtpRegister2 { get; set; }

		public bool IsEnabled { get; set; }
		public bool IsSource { get; set; }
		public bool IsDestination { get; set; }
		public bool IsBackupRoot { get; set; }
		public short SchedHubId { get; set; }
		public short PriorityAdjust { get; set; }
		public short StorageType { get; set; }
		public Guid IntervalSetId { get; set; }
		public Guid ScheduleId { get; set; }
		public Guid BackupRootPathId { get; set; }
		public int BackupRetention { get; set; }
		public short AlterHubId { get; set; }

		public DateTime LastBackupPurgeDate { get; set; }
		public DateTime LastStopped { get; set; }
		public DateTime LastRootScanDate { get; set; }
		public float LastRootScanDuration { get; set; }
		public long LastRootScanNumFiles { get; set; }
		public long LastRootScanNumFolders { get; set; }
		public int Flags { get; set; }
		public DateTime AlterDate { get; set; }
		public string AlterUser { get; set; }

		/// <summary>
		/// Ignored. Used for diagnostics.
		/// May be replaced by RootPath.DbId which is the index of seek, before sorting.
		/// </summary>
		public int RootPathIdx { get; set; }
		public int RootGroupId { get; set; }

		/// <summary>
		/// DelayedStateScan tracks altered RootPath.Flags or RuleSet.Flags2 that take effect after ACTIVE_SCAN,
		/// or states that must run after current StateScan completes.
		/// </summary>
		public virtual ICollection<DelayedStateScan> DelayedStateScans { get; set; }

		/// <summary>
		/// FtpProfile associated with this RootPath when StorageType == StorageTypes.FtpTunnel.
		/// </summary>
		public virtual FtpProfile FtpProfile { get; set; }

		/// <summary>
		/// QueuedAction that are pending DestVolumeId == Volume.VolumeId <br />
		/// and DestRootPathId == RootPathId.
		/// </summary>
		public virtual ICollection<QueuedAction> QueuedActions { get; set; }
		
		/// <summary>
		///	QueuedArchiveThin pending FileId == RootPath.FileId <br />
		/// </summary>
		public virtual ICollection<QueuedArchiveThin> QueuedArchiveThins { get; set; }

		/// <summary>
		/// The parent RuleSet.
		/// </summary>
		public virtual RuleSet RuleSet { get; set; }

		/// <summary>
		/// The parent Volume.
		/// </summary>
		public virtual Volume Volume { get; set; }

		/// <summary>
		/// Debug Help.
		/// </summary>
		public virtual ICollection<RulePath> RulePaths { get; set; }

		/// <summary>
		/// RootCheckpoints with the same RootGroupId, and a new JournalId, FileId and FileStateInstanceId is
		/// added each time the MFT/MJU Manager checkpoints,
		/// or the RootPath is initialized for an MFT or MJU root.
		/// </summary>
		public virtual ICollection<RootCheckpoint> RootCheckpoints { get; set; }


		/// <summary>
		/// Id is public here and maps straight onto RootPathId, so setting Id also changes the
		/// primary key.
		/// </summary>
		public Guid Id
		{
			get { return this.RootPathId; }
			set { this.RootPathId = value; }
		}


		public override string ToString()
		{
			var sb = new StringBuilder(2048);

			sb.AppendFormat("RootPath RootPathId={0}", this.RootPathId);
			sb.AppendFormat(", VolumeId={0:n0}", this.VolumeId);
			sb.AppendFormat(", RootGroupId={0:n0}", this.RootGroupId);
			// StorageType is stored as a short and cast to StorageTypes only for display.
			sb.AppendFormat(", StorageType={0}", (StorageTypes)this.StorageType);
			// RootPathIdx is a diagnostic column and is printed as is.
			sb.AppendFormat(", RootPathIdx={0:n0}", this.RootPathIdx);

			sb.Append(Environment.NewLine);
			sb.Append("    ");
			sb.AppendFormat("FileId={0:n0}", this.FileId);
			sb.AppendFormat(", Path={0}", this.Path);
			sb.AppendFormat(", AltRootPath={0}", this.AltRootPath);

			sb.Append(Environment.NewLine);
			sb.Append("    ");
			sb.AppendFormat("BackupRootPathId={0}", this.BackupRootPathId);
			sb.AppendFormat(", IsBackupRoot={0}", this.IsBackupRoot);
			sb.AppendFormat(", BackupRetention={0:n0}", this.BackupRetention);
			// LastBackupPurgeDate is converted with ToLocalTime, while LastStopped and AlterDate
			// are printed as stored.
			sb.AppendFormat(", LastBackupPurgeDate.ToLocalTime={0:yyyy-MM-dd HH:mm:ss}", this.LastBackupPurgeDate.ToLocalTime());

			sb.Append(Environment.NewLine);
			sb.Append("    ");
			sb.AppendFormat("IsEnabled={0}", this.IsEnabled);
			sb.AppendFormat(", IsSource={0}", this.IsSource);
			sb.AppendFormat(", IsDestination={0}", this.IsDestination);
			sb.AppendFormat(", PriorityAdjust={0:n0}", this.PriorityAdjust);

			sb.Append(Environment.NewLine);
			sb.Append("    ");
			sb.AppendFormat("SchedHubId={0:n0}", this.SchedHubId);
			sb.AppendFormat(", ScheduleId={0}", this.ScheduleId);
			sb.AppendFormat(", LastStopped={0:yyyy-MM-dd HH:mm:ss}", this.LastStopped);

			sb.Append(Environment.NewLine);
			sb.Append("    ");
			sb.AppendFormat("IntervalSetId={0}", this.IntervalSetId);
			sb.AppendFormat(", RuleSetId={0}", this.RuleSetId);

			sb.Append(Environment.NewLine);
			sb.Append("    ");
			sb.AppendFormat("FtpProfileId={0}", this.FtpProfileId);
			// Only whether each FTP register has a value is logged; its content is never written
			// to the log.
			sb.AppendFormat(", FtpRegister1={0}", (this.FtpRegister1 ?? string.Empty).Length > 0 ? "(present)" : "(omitted)");
			sb.AppendFormat(", FtpRegister2={0}", (this.FtpRegister2 ?? string.Empty).Length > 0 ? "(present)" : "(omitted)");

			sb.Append(Environment.NewLine);
			sb.Append("    ");
			sb.AppendFormat("Flags={0}", (MFTEnums.RootPath_Flags)this.Flags);

			sb.Append(Environment.NewLine);
			sb.Append("    ");
			// LastRootScanDate prints only the date part and keeps no time of day.
			sb.AppendFormat("LastRootScanDate={0:yyyy-MM-dd}", this.LastRootScanDate);
			// LastRootScanDuration is treated as seconds, so a value of 90.5 prints as
			// 00:01:30.5000000.
			sb.AppendFormat(", LastRootScanDuration={0}", TimeSpan.FromSeconds(this.LastRootScanDuration));
			sb.AppendFormat(", LastRootScanNumFiles={0:n0}", this.LastRootScanNumFiles);
			sb.AppendFormat(", LastRootScanNumFolders={0:n0}", this.LastRootScanNumFolders);

			sb.Append(Environment.NewLine);
			sb.Append("    ");
			sb.AppendFormat("AlterHubId={0}", this.AlterHubId);
			sb.AppendFormat(", AlterDate={0:yyyy-MM-dd HH:mm:ss}", this.AlterDate);
			sb.AppendFormat(", AlterUser={0}", this.AlterUser);

			return sb.ToString();
		}
	}
}
