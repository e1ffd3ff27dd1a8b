/*
 * Holds the hub control row: the hub's identity and role flags, the server it runs on, pairs of
 * Next and Last counters for server, volume, file, file instance, completion, execution and
 * encryption ids, and a single Next counter for rule set instances. The class is both an entity in
 * MftEntities and a protobuf-net contract. The ProtoPartialMember attributes assign a wire tag to
 * each property by name, so the properties need no attributes of their own. ToString prints all
 * values over six lines for diagnostics.
 */
using ProtoBuf;
using System;
using System.Text;
using static SPIStdEnumLib.MFTEnums;

namespace MftDbLib
{
    [ProtoContract]
    [ProtoPartialMember(1,  nameof(HubId))]
    [ProtoPartialMember(2,  nameof(HubDBGuid))]
    [ProtoPartialMember(3,  nameof(IsHubMaster))]
    [ProtoPartialMember(4,  nameof(IsGroupMaster))]
    [ProtoPartialMember(5,  nameof(IsActive))]
    [ProtoPartialMember(6,  nameof(Flags))]
    [ProtoPartialMember(7,  nameof(ServerIdNext))]
    [ProtoPartialMember(8,  nameof(ServerIdLast))]
    [ProtoPartialMember(9, nameof(VolumeIdNext))]
    [ProtoPartialMember(10, nameof(VolumeIdLast))]
    [ProtoPartialMember(11, nameof(FileIdNext))]
    [ProtoPartialMember(12, nameof(FileIdLast))]
    [ProtoPartialMember(13, nameof(CompletionIdNext))]
    [ProtoPartialMember(14, nameof(CompletionIdLast))]
    [ProtoPartialMember(15, nameof(EncryptionIdNext))]
    [ProtoPartialMember(16, nameof(EncryptionIdLast))]
    [ProtoPartialMember(17, nameof(RuleSetInstanceIdNext))]
    [ProtoPartialMember(18, nameof(ExecIdNext))]
    [ProtoPartialMember(19, nameof(ExecIdLast))]
    [ProtoPartialMember(30, nameof(ServerId))]
    [ProtoPartialMember(31, nameof(ServerName))]
    [ProtoPartialMember(32, nameof(IsHub))]
    [ProtoPartialMember(33, nameof(AlterDate))]
    [ProtoPartialMember(34, nameof(FileInstanceIdNext))]
    [ProtoPartialMember(35, nameof(FileInstanceIdLast))]
    public partial class HubControl : IIdentifier<short>
    {
        /// <summary>
        /// Serialized under tag 1. Serialized data identifies each value by its tag number, not by
        /// the property name or its place in the class. Renumbering a tag therefore breaks reading
        /// data written earlier, while a rename stays compatible because nameof follows it.
        /// </summary>
        public short HubId { get; set; }

        public Guid HubDBGuid { get; set; }

        public bool IsHubMaster { get; set; }

        public bool IsGroupMaster { get; set; }

        /// <summary>
        /// Tagged 32. The members tagged 30 to 35 sit apart from the 1 to 19 block, leaving 20 to
        /// 29 unused, and any new member needs a number that is not already taken.
        /// </summary>
        public bool IsHub { get; set; }

        public bool IsActive { get; set; }

        public int ServerId { get; set; }

        public string ServerName { get; set; }

        public int ServerIdNext { get; set; }

        public int ServerIdLast { get; set; }

        public int VolumeIdNext { get; set; }

        public int VolumeIdLast { get; set; }

        public long FileIdNext { get; set; }

        public long FileIdLast { get; set; }

        public long CompletionIdNext { get; set; }

        public long CompletionIdLast { get; set; }

        /// <summary>
        /// ExecIdNext and ExecIdLast carry tags 18 and 19 even though they are declared after the
        /// completion counters; declaration order has no effect on the wire.
        /// </summary>
        public long ExecIdNext { get; set; }

        public long ExecIdLast { get; set; }

        public int EncryptionIdNext { get; set; }

        public int EncryptionIdLast { get; set; }

        /// <summary>
        /// RuleSetInstanceIdNext, tag 17, is the one counter without a matching Last property.
        /// </summary>
        public int RuleSetInstanceIdNext { get; set; }

        public int Flags { get; set; }

        public DateTime AlterDate { get; set; }

        public long FileInstanceIdNext { get; set; }

        public long FileInstanceIdLast { get; set; }

        // Interface implementations
        short IIdentifier<short>.Id { get { return HubId; } set { HubId = value; } }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(2048);
            sb.AppendFormat("HubControl HubId={0:n0}", this.HubId);
            sb.AppendFormat(", IsHubMaster={0}", this.IsHubMaster);
            sb.AppendFormat(", IsGroupMaster={0}", this.IsGroupMaster);
            sb.AppendFormat(", HubDBGuid={0}", this.HubDBGuid);

            sb.Append(Environment.NewLine); sb.Append("    ");
            sb.AppendFormat("IsHub={0}", this.IsHub);
            sb.AppendFormat(", IsActive={0}", this.IsActive);
            sb.AppendFormat(", ServerId={0:n0}", this.ServerId);
            sb.AppendFormat(", ServerName={0}", this.ServerName);

            sb.Append(Environment.NewLine); sb.Append("    ");
            sb.AppendFormat("AlterDate={0:yyyy-MM-dd HH:mm:ss}", this.AlterDate);
            // Flags is cast to HubControl_Flags only for this text; it is stored and serialized as
            // a plain int.
            sb.AppendFormat(", Flags={0}", (HubControl_Flags)this.Flags);

            sb.AppendFormat(", ExecIdNext={0:n0}", this.ExecIdNext);
            sb.AppendFormat(", ExecIdLast={0:n0}", this.ExecIdLast);

            sb.Append(Environment.NewLine); sb.Append("    ");
            sb.AppendFormat("ServerIdNext={0:n0}", this.ServerIdNext);
            sb.AppendFormat(", ServerIdLast={0:n0}", this.ServerIdLast);
            sb.AppendFormat(", VolumeIdNext={0:n0}", this.VolumeIdNext);
            sb.AppendFormat(", VolumeIdLast={0:n0}", this.VolumeIdLast);
            sb.AppendFormat(", RuleSetInstanceIdNext={0:n0}", this.RuleSetInstanceIdNext);

            sb.Append(Environment.NewLine); sb.Append("    ");
            sb.AppendFormat("FileIdNext={0:n0}", this.FileIdNext);
            sb.AppendFormat(", FileIdLast={0:n0}", this.FileIdLast);
            sb.AppendFormat(", FileInstanceIdNext={0:n0}", this.FileInstanceIdNext);
            sb.AppendFormat(", FileInstanceIdLast={0:n0}", this.FileInstanceIdLast);

            sb.Append(Environment.NewLine); sb.Append("    ");
            sb.AppendFormat("CompletionIdNext={0:n0}", this.CompletionIdNext);
            sb.AppendFormat(", CompletionIdLast={0:n0}", this.CompletionIdLast);
            sb.AppendFormat(", EncryptionIdNext={0:n0}", this.EncryptionIdNext);
            sb.AppendFormat(", EncryptionIdLast={0:n0}", this.EncryptionIdLast);
            return sb.ToString();
        }
    }
}
