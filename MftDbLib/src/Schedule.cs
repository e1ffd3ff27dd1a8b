/*
 * Holds a schedule record: run and stop times, recurrence and repeat settings, and local and
 * remote script hooks with wait and error limits. It also holds retry settings, a file size
 * filter, throughput limits, flags and change-tracking fields. It has no related collections, and
 * its key is exposed only through the explicit identifier. ToString lays the fields out as a
 * header line followed by six indented lines grouped by topic.
 */
using System;
using System.Text;
using SPIStdEnumLib;

namespace MftDbLib
{
	public class Schedule : IIdentifier<System.Guid>
	{
		public System.Guid ScheduleId { get; set; }

		public String ScheduleName { get; set; }

		public String Description { get; set; }

		public int RunTime { get; set; }

		public int TermTime { get; set; }

		public byte SchedInterval { get; set; }

		public String Recurrence { get; set; }

		public byte Repeat { get; set; }

		public int RepeatInterval { get; set; }

		public int RepeatUntil { get; set; }

		public String LocalScriptOnStart { get; set; }

		public String LocalScriptOnFinish { get; set; }

		public Int16 LocalScriptWait { get; set; }

		public Int16 LocalScriptOnFinishMaxError { get; set; }

		public String RemoteScriptOnStart { get; set; }

		public String RemoteScriptOnFinish { get; set; }

		public Int16 RemoteScriptWait { get; set; }

		public Int16 RemoteScriptOnFinishMaxError { get; set; }

		public Int16 RetryCount { get; set; }

		public int RetryWait { get; set; }

		public float FilterFileSize { get; set; }

		public int Flags { get; set; }

		public Int16 AlterHubId { get; set; }

		public DateTime AlterDate { get; set; }

		public String AlterUser { get; set; }

		public float ScheduleLimitBytesPerMS { get; set; }

		public float ScheduleLimitPercentOfNet { get; set; }

		/// <summary>
		/// Explicit implementation, so Id is reachable only through an IIdentifier&lt;Guid&gt;
		/// reference. It reads and writes ScheduleId.
		/// </summary>
		System.Guid IIdentifier<System.Guid>.Id { get { return ScheduleId; } set { ScheduleId = value; } }

		// ============================================================
		public override System.String ToString()
		{
			StringBuilder sb = new StringBuilder(2048);
			sb.AppendFormat("Schedule ScheduleId={0}, ScheduleName={1}", ScheduleId, ScheduleName);
			sb.AppendFormat(", Description={0}", Description);
			sb.Append(Environment.NewLine);

			sb.Append("    ");
			sb.AppendFormat("LocalScriptOnStart={0}", LocalScriptOnStart);
			sb.AppendFormat(", LocalScriptWait={0}", LocalScriptWait);
			sb.AppendFormat(", LocalScriptOnFinish={0}", LocalScriptOnFinish);
			sb.AppendFormat(", LocalScriptOnFinishMaxError={0}", LocalScriptOnFinishMaxError);
			sb.Append(Environment.NewLine);

			sb.Append("    ");
			sb.AppendFormat("RemoteScriptOnStart={0}", RemoteScriptOnStart);
			sb.AppendFormat(", RemoteScriptWait={0}", RemoteScriptWait);
			sb.AppendFormat(", RemoteScriptOnFinish={0}", RemoteScriptOnFinish);
			sb.AppendFormat(", RemoteScriptOnFinishMaxError={0}", RemoteScriptOnFinishMaxError);
			sb.Append(Environment.NewLine);

			sb.Append("    ");
			sb.AppendFormat("Recurrence={0}", Recurrence);
			sb.AppendFormat(", RetryCount={0}", RetryCount);
			sb.AppendFormat(", RetryWait={0}", RetryWait);
			sb.Append(Environment.NewLine);

			sb.Append("    ");
			// RunTime and TermTime are treated as whole seconds and printed as a TimeSpan, so 3600
			// prints as 01:00:00 and 90061 as 1.01:01:01. RepeatInterval and RepeatUntil, by
			// contrast, print as raw numbers.
			sb.AppendFormat("RunTime={0}", TimeSpan.FromSeconds(RunTime));
			sb.AppendFormat(", SchedInterval={0}", SchedInterval);
			sb.AppendFormat(", TermTime={0}", TimeSpan.FromSeconds(TermTime));
			// Repeat is a byte widened into the repeat enum, so a value with no defined name
			// prints as its number.
			sb.AppendFormat(", Repeat={0}", (MFTEnums.Schedule_RepeatValues)Repeat);
			sb.AppendFormat(", RepeatInterval={0}", RepeatInterval);
			sb.AppendFormat(", RepeatUntil={0}", RepeatUntil);
			sb.Append(Environment.NewLine);

			sb.Append("    ");
			// Both limits are floats. n0 rounds the bytes-per-ms value to a whole number with
			// group separators, so 1500.6 prints 1,501 under an English culture. The percentage
			// keeps two decimals.
			sb.AppendFormat("ScheduleLimitBytesPerMS={0:n0}", ScheduleLimitBytesPerMS);
			sb.AppendFormat(", ScheduleLimitPercentOfNet={0:n2}", ScheduleLimitPercentOfNet);
			sb.Append(Environment.NewLine);

			sb.Append("    ");
			sb.AppendFormat("FilterFileSize={0:n0}", FilterFileSize);
			sb.AppendFormat(", Flags={0}", (MFTEnums.Schedule_Flags)Flags);
			sb.Append(Environment.NewLine);

			sb.Append("    ");
			sb.AppendFormat("AlterHubId={0}", AlterHubId);
			sb.AppendFormat(", AlterDate={0:yyyy-MM-dd HH:mm:ss}", AlterDate);
			sb.AppendFormat(", AlterUser={0}", AlterUser);

			return sb.ToString();
		}

	}
}
