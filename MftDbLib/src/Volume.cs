/*
 * Describes a volume on a server with its limits, flags and related folder scans, checkpoints,
 * root groups and root paths. Protobuf-net attributes give twelve scalar members fixed field
 * numbers from 1 to 12 for serialization. The constructor starts all four collections as empty
 * sets. ToString writes four lines covering identity, naming and flags, limits, and alteration
 * details. The interface Id reads and writes VolumeId.
 */
using System;
using System.Collections.Generic;
using System.Text;
using SPIStdEnumLib;
using ProtoBuf;

namespace MftDbLib
  {
  /// <summary>
  /// Protobuf field numbers identify members on the wire. Renumbering a listed member stops earlier
  /// serialized data from mapping to the same property. VolumePath and the navigation properties
  /// have no number in these attributes.
  /// </summary>
  [ProtoPartialMember(1, "VolumeId")]
  [ProtoPartialMember(2, "ServerId")]
  [ProtoPartialMember(3, "AgentId")]
  [ProtoPartialMember(4, "PrimaryHubId")]
  [ProtoPartialMember(5, "VolumeName")]
  [ProtoPartialMember(6, "VolumeSerial")]
  [ProtoPartialMember(7, "Flags")]
  [ProtoPartialMember(8, "AlterHubId")]
  [ProtoPartialMember(9, "MaxDiskBusy")]
  [ProtoPartialMember(10, "MaxFileCopies")]
  [ProtoPartialMember(11, "AlterDate")]
  [ProtoPartialMember(12, "AlterUser")]
  [ProtoContract]
  public class Volume : IIdentifier<int>
  {
  public Volume()
        {
        this.QueuedFolderScans = new HashSet<QueuedFolderScan>();
        this.VolumeCheckpoints = new HashSet<VolumeCheckpoint>();
        this.RootGroups = new HashSet<RootGroup>();
        this.RootPaths = new HashSet<RootPath>();
        }

    public int VolumeId { get; set; }
    public int ServerId { get; set; }
    public int AgentId { get; set; }
    public string VolumePath { get; set; }
    public int VolumeSerial { get; set; }
    public string VolumeName { get; set; }
    public int Flags { get; set; }
    public short PrimaryHubId { get; set; }
    public short AlterHubId { get; set; }
    public short MaxFileCopies { get; set; }
    public float MaxDiskBusy { get; set; }
    public System.DateTime AlterDate { get; set; }
    public string AlterUser { get; set; }

    public virtual ICollection<QueuedFolderScan> QueuedFolderScans { get; set; }
    public virtual Server Server { get; set; }
    /// <summary>
    /// Volume has two separate Server references, each with its own value.
    /// </summary>
    public virtual Server Server1 { get; set; }
    public virtual ICollection<VolumeCheckpoint> VolumeCheckpoints { get; set; }
    public virtual ICollection<RootGroup> RootGroups { get; set; }
    public virtual ICollection<RootPath> RootPaths { get; set; }

    int IIdentifier<int>.Id
      {
      get { return this.VolumeId; }
      set { this.VolumeId = value; }
      }

    public override String ToString()
      {
      StringBuilder sb = new StringBuilder(2048);

      // VolumeId uses n0, so 12345 prints as 12,345 in en-US.
      sb.AppendFormat("Volume VolumeId={0:n0}, VolumePath={1}", VolumeId, VolumePath);
      sb.AppendFormat(", ServerId={0:n0}", ServerId);
      sb.AppendFormat(", AgentId={0:n0}", AgentId);
      sb.AppendLine();

      sb.Append("    ");
      sb.AppendFormat("PrimaryHubId={0:n0}", PrimaryHubId);
      sb.AppendFormat(", VolumeName={0}", VolumeName);
      // VolumeSerial is an int printed with n0 grouping and a sign if negative, not in hex.
      sb.AppendFormat(", VolumeSerial={0:n0}", VolumeSerial);
      sb.AppendFormat(", Flags={0}", (MFTEnums.Volume_Flags)Flags);

      sb.AppendLine();
      sb.Append("    ");
      // MaxDiskBusy is a float rounded to two decimals, so 0.756 prints as 0.76.
      sb.AppendFormat("MaxDiskBusy={0:n2}", MaxDiskBusy);
      sb.AppendFormat(", MaxFileCopies={0:n0}", MaxFileCopies);

      sb.AppendLine();
      sb.Append("    ");
      sb.AppendFormat("AlterHubId={0}", AlterHubId);
      sb.AppendFormat(", AlterDate={0:yyyy-MM-dd HH:mm:ss}", AlterDate);
      sb.AppendFormat(", AlterUser={0}", AlterUser);

      return sb.ToString();
      }
    }
  }
