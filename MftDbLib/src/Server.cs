/*
 * Describes a server or storage endpoint record, with properties for its identity, hub, storage
 * type and access name, and service version. Further properties cover network and domain details,
 * certificate lookup settings, agent and database registration strings, copy, disk and bandwidth
 * limits, flags and change-tracking fields. Collections hold related agent adapters, configs,
 * connections, endpoint root paths and volumes. Class-level protobuf-net attributes select the
 * serialized members and fix their field numbers. ServerStorageName derives a display label from
 * the storage type, Clone makes a shallow copy, and ToString writes a multi-line summary that
 * reports the registration strings only as present or omitted.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ProtoBuf;
using System.Security.Cryptography.X509Certificates;
using SPIStdEnumLib;

namespace MftDbLib
{
	// ProtoPartialMember attaches a protobuf field number to each named member from the class
	// level. Members not named in this list are left out of the serialized form: ProgramId,
	// Security, Security2, DestLimitBytesPerMS and the navigation properties. The numbers are the
	// wire tags, so renumbering or reusing one breaks reading data written under the old numbers.
	[ProtoContract]
	[ProtoPartialMember(1, "ServerName")]
	[ProtoPartialMember(2, "ServerId")]
	[ProtoPartialMember(3, "HubId")]
	[ProtoPartialMember(4, "StorageType")]
	[ProtoPartialMember(5, "IsEnabled")]
	[ProtoPartialMember(6, "ServiceVersion")]
	[ProtoPartialMember(7, "VersionMajor")]
	[ProtoPartialMember(8, "VersionMinor")]
	[ProtoPartialMember(9, "DomainName")]
	[ProtoPartialMember(10, "SendIPAddress")]
	[ProtoPartialMember(11, "LicensedUse")]
	[ProtoPartialMember(12, "ProductUse")]
	[ProtoPartialMember(13, "DateChecked")]
	[ProtoPartialMember(14, "FtpProfileId")]
	[ProtoPartialMember(15, "MaxDiskBusy")]
	[ProtoPartialMember(16, "MaxFileCopies")]
	[ProtoPartialMember(17, "SystemLimitBytesPerMS")]
	[ProtoPartialMember(18, "SystemLimitPercentOfNet")]
	[ProtoPartialMember(19, "HistoryRetention")]
	[ProtoPartialMember(20, "ClientId")]
	[ProtoPartialMember(21, "NetSubType")]
	[ProtoPartialMember(22, "NetType")]
	[ProtoPartialMember(23, "Provider")]
	[ProtoPartialMember(24, "SID")]
	[ProtoPartialMember(25, "SV_Flags")]
	[ProtoPartialMember(26, "SV_Type")]
	[ProtoPartialMember(27, "AgentTracePath")]
	[ProtoPartialMember(28, "CertFindType")]
	[ProtoPartialMember(29, "CertMatchValue")]
	[ProtoPartialMember(30, "AgentReg1")]
	[ProtoPartialMember(31, "AgentReg2")]
	[ProtoPartialMember(32, "DBReg1")]
	[ProtoPartialMember(33, "DBReg2")]
	[ProtoPartialMember(34, "StorageAccessName")]
	[ProtoPartialMember(35, "AgentOptions")]
	[ProtoPartialMember(36, "PriorityAdjust")]
	[ProtoPartialMember(37, "Flags")]
	[ProtoPartialMember(38, "ServiceConfigFlags")]
	[ProtoPartialMember(39, "AlterHubId")]
	[ProtoPartialMember(40, "AlterDate")]
	[ProtoPartialMember(41, "AlterUser")]
	[ProtoPartialMember(42, "MaxBlockSizeK")]
	[ProtoPartialMember(43, "ServerFolderId")]
	[ProtoPartialMember(44, "TimeoutSeconds")]
	public class Server : IIdentifier<int>
	{
		// All eight collections start as empty HashSets so callers can add to them without a null
		// check. The three connection sets and the two volume sets are each separate instances.
		public Server()
		{
			AgentAdapters = new HashSet<AgentAdapter>();
			AgentConfigs = new HashSet<AgentConfig>();
			AgentConnections = new HashSet<AgentConnection>();
			AgentConnections1 = new HashSet<AgentConnection>();
			AgentConnections2 = new HashSet<AgentConnection>();
			EndpointRootPaths = new HashSet<EndpointRootPath>();
			Volumes = new HashSet<Volume>();
			Volumes1 = new HashSet<Volume>();
		}

		public int ServerId { get; set; }
		public int ProgramId { get; set; }

		public short HubId { get; set; }

		public string ServerName { get; set; }

		public Guid ServerFolderId { get; set; }

		public bool IsEnabled { get; set; }

		public int SV_Type { get; set; }

		public int VersionMajor { get; set; }

		public int VersionMinor { get; set; }

		public string Provider { get; set; }

		public short PriorityAdjust { get; set; }

		public short NetType { get; set; }

		public int NetSubType { get; set; }

		public int SV_Flags { get; set; }

		public string Security { get; set; }

		public int Security2 { get; set; }

		public System.DateTime DateChecked { get; set; }

		public string AgentReg1 { get; set; }

		public string AgentReg2 { get; set; }

		public string DBReg1 { get; set; }

		public string DBReg2 { get; set; }

		public string DomainName { get; set; }

		public int CertFindType { get; set; }

		public string CertMatchValue { get; set; }

		public string ClientId { get; set; }

		public int ServiceConfigFlags { get; set; }

		public int LicensedUse { get; set; }

		public int ProductUse { get; set; }

		public Int16 MaxFileCopies { get; set; }

		public float MaxDiskBusy { get; set; }

		public float SystemLimitBytesPerMS { get; set; }

		public float SystemLimitPercentOfNet { get; set; }

		public string AgentTracePath { get; set; }

		public int AgentOptions { get; set; }

		public string ServiceVersion { get; set; }

		public int Flags { get; set; }

		public Int16 AlterHubId { get; set; }

		public DateTime AlterDate { get; set; }

		public string AlterUser { get; set; }

		public short StorageType { get; set; }

		public string StorageAccessName { get; set; }

		public string SendIPAddress { get; set; }

		public Guid FtpProfileId { get; set; }

		public Int16 HistoryRetention { get; set; }

		public int MaxBlockSizeK { get; set; }

		public Int16 TimeoutSeconds { get; set; }

		public float DestLimitBytesPerMS { get; set; }

		public virtual  ICollection<AgentAdapter> AgentAdapters { get; set; }

		public virtual ICollection<AgentConfig> AgentConfigs { get; set; }

		public virtual ICollection<AgentConnection> AgentConnections { get; set; }

		public virtual ICollection<AgentConnection> AgentConnections1 { get; set; }

		public virtual ICollection<AgentConnection> AgentConnections2 { get; set; }

		public virtual ICollection<EndpointRootPath> EndpointRootPaths { get; set; }

		public virtual ServerFolder ServerFolder { get; set; }

		public virtual ICollection<Volume> Volumes { get; set; }

		public virtual ICollection<Volume> Volumes1 { get; set; }

		// Explicit implementation mapping Id to ServerId; it is reachable only through an
		// IIdentifier<int> reference.
		int IIdentifier<int>.Id { get { return ServerId; } set { ServerId = value; } }

		// Builds a display label from StorageType and ServerName. For S3, the Azure kinds and
		// Google Cloud, the access name is appended in parentheses only when it is non-empty, with
		// null counting as empty. So S3 with ServerName "files01" and no access name gives
		// "Amazon: files01".
		public string ServerStorageName
		{
			get
			{
				string str = null;
				switch (StorageType)
				{
				case (short)MFTEnums.StorageTypes.S3:
					if ((StorageAccessName ?? string.Empty).Length > 0)
						str = string.Format("Amazon: {0} ({1})", ServerName, StorageAccessName);
					else
						str = string.Format("Amazon: {0}", ServerName);
					break;

				case (short)MFTEnums.StorageTypes.Azure:
				case (short)MFTEnums.StorageTypes.AzureBlob:
				case (short)MFTEnums.StorageTypes.AzureFile:
					if ((StorageAccessName ?? string.Empty).Length > 0)
						str = string.Format("Azure: {0} ({1})", ServerName, StorageAccessName);
					else
						str = string.Format("Azure: {0}", ServerName);
					break;

				// FileCatalyst and FTP always add the parentheses, so a null or empty access name
				// yields a label like "FTP: files01 ()".
				case (short)MFTEnums.StorageTypes.FileCatalyst:
					str = string.Format("FileCatalyst: {0} ({1})", ServerName, StorageAccessName);
					break;

				case (short)MFTEnums.StorageTypes.FTP:
					str = string.Format("FTP: {0} ({1})", ServerName, StorageAccessName);
					break;

				case (short)MFTEnums.StorageTypes.GoogleCloud:
					if ((StorageAccessName ?? string.Empty).Length > 0)
						str = string.Format("Google: {0} ({1})", ServerName, StorageAccessName);
					else
						str = string.Format("Google: {0}", ServerName);
					break;

				// Any StorageType without a case here, including values with no enum name, is
				// labelled as the Windows file system.
				default:
					str = "Windows File System";
					break;
				}

				return str;
			}
		}

		// MemberwiseClone copies fields shallowly. Strings and value fields are independent
		// afterwards, but the clone shares the same collection objects and ServerFolder reference.
		// Adding to the clone's AgentAdapters therefore also changes the original's.
		public Server Clone()
		{
			return (Server)this.MemberwiseClone();
		}

		// ============================================================
		public override System.String ToString()
		{
			StringBuilder sb = new StringBuilder(2048);
			sb.AppendFormat("Server ServerName={0}", ServerName);
			sb.AppendFormat(", ServerId={0:n0}", ServerId);
			sb.AppendFormat(", HubId={0}", HubId);
			sb.AppendFormat(", StorageType={0}", (MFTEnums.StorageTypes)StorageType);
			sb.AppendFormat(", ServerFolderId={0}", ServerFolderId);
			sb.Append(Environment.NewLine);

			sb.Append("    ");
			sb.AppendFormat("IsEnabled={0}", IsEnabled);
			sb.AppendFormat(", ServiceVersion={0}", ServiceVersion);
			sb.AppendFormat(", VersionMajor={0}", VersionMajor);
			sb.AppendFormat(", VersionMinor={0}", VersionMinor);
			sb.AppendFormat(", DomainName={0}", DomainName);
			sb.AppendFormat(", SendIPAddress={0}", SendIPAddress);
			sb.Append(Environment.NewLine);

			sb.Append("    ");
			// LicensedUse and ProductUse are decoded through the same product enum, so equal
			// values print identically.
			sb.AppendFormat("LicensedUse={0}", (MFTEnums.ProductFlags)LicensedUse);
			sb.AppendFormat(", ProductUse={0}", (MFTEnums.ProductFlags)ProductUse);

			// DateChecked uses the current culture's default DateTime format. AlterDate below
			// instead uses a fixed year-month-day and 24-hour time layout.
			sb.AppendFormat(", DateChecked={0}", DateChecked);
			sb.AppendFormat(", FtpProfileId={0}", FtpProfileId);
			sb.Append(Environment.NewLine);

			sb.Append("    ");
			sb.AppendFormat("MaxDiskBusy={0:n2}", MaxDiskBusy);
			sb.AppendFormat(", MaxFileCopies={0:n0}", MaxFileCopies);
			sb.AppendFormat(", MaxBlockSizeK={0:n0}", MaxBlockSizeK);
			sb.AppendFormat(", TimeoutSeconds={0:n0}", TimeoutSeconds);
			sb.Append(Environment.NewLine);

			sb.Append("    ");
			sb.AppendFormat("SystemLimitBytesPerMS={0:n0}", SystemLimitBytesPerMS);
			sb.AppendFormat(", SystemLimitPercentOfNet={0:n2}", SystemLimitPercentOfNet);
			sb.AppendFormat(", HistoryRetention={0:n0}", HistoryRetention);
			sb.Append(Environment.NewLine);

			sb.Append("    ");
			sb.AppendFormat("ClientId={0}", ClientId);
			sb.AppendFormat(", NetSubType={0}", NetSubType);
			sb.AppendFormat(", NetType={0}", (SPIStdEnumLib.WinAPIs.NetworkTypes)NetType);
			sb.AppendFormat(", Provider={0}", Provider);
			// SV_Flags is written in lowercase hex after a literal 0x, so 4097 prints as 0x1001.
			sb.AppendFormat(", SV_Flags=0x{0:x}", SV_Flags);
			sb.AppendFormat(", SV_Type={0}", (SPIStdEnumLib.WinAPIs.SV_101_TYPES)SV_Type);
			sb.AppendFormat(", AgentTracePath={0}", AgentTracePath);
			sb.Append(Environment.NewLine);

			sb.Append("    ");
			// CertFindType is cast to the framework's X509FindType, so 0 prints as
			// FindByThumbprint and 1 as FindBySubjectName.
			sb.AppendFormat("CertFindType={0}", (X509FindType)CertFindType);
			sb.AppendFormat(", CertMatchValue={0}", CertMatchValue);
			// The four registration strings are never written out. Each prints as (present) when
			// it has at least one character and (omitted) when null or empty.
			sb.AppendFormat(", AgentReg1={0}", ((AgentReg1 ?? string.Empty).Length > 0 ? "(present)" : "(omitted)"));
			sb.AppendFormat(", AgentReg2={0}", ((AgentReg2 ?? string.Empty).Length > 0 ? "(present)" : "(omitted)"));
			sb.AppendFormat(", DBReg1={0}", ((DBReg1 ?? string.Empty).Length > 0 ? "(present)" : "(omitted)"));
			sb.AppendFormat(", DBReg2={0}", ((DBReg2 ?? string.Empty).Length > 0 ? "(present)" : "(omitted)"));
			sb.AppendFormat(", StorageAccessName={0}", StorageAccessName);
			sb.Append(Environment.NewLine);

			sb.Append("    ");
			sb.AppendFormat("AgentOptions={0}", AgentOptions);
			sb.AppendFormat(", PriorityAdjust={0:n0}", PriorityAdjust);
			// Flags and ServiceConfigFlags are shown by enum names, while AgentOptions and
			// NetSubType print as plain numbers.
			sb.AppendFormat(", Flags={0}", (MFTEnums.Server_Flags)Flags);
			sb.AppendFormat(", ServiceConfigFlags={0}", (MFTEnums.Server_ServiceConfigsFlags)ServiceConfigFlags);
			sb.Append(Environment.NewLine);

			sb.Append("    ");
			sb.AppendFormat("AlterHubId={0}", AlterHubId);
			sb.AppendFormat(", AlterDate={0:yyyy-MM-dd HH:mm:ss}", AlterDate);
			sb.AppendFormat(", AlterUser={0}", AlterUser);

			return sb.ToString();
		}
	}
}
