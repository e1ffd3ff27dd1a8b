/*
 * Holds one FTP connection profile (host, port, proxy, TLS and certificate settings, plus the
 * alter fields) as an entity keyed by a Guid, with its linked root paths. The Guid key is also
 * reachable through IIdentifier<Guid>.Id, so generic code can read and assign it. ToString turns
 * the scalar settings into a five-line log summary and never walks RootPaths.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MftDbLib
{
    public partial class FtpProfile : IIdentifier<Guid>
    {
        /// <summary>
        /// Starting with an empty set lets root paths be linked before the profile is saved.
        /// </summary>
        public FtpProfile()
        {
            this.RootPaths = new HashSet<RootPath>();
        }

        /// <summary>
        /// Setting IIdentifier&lt;Guid&gt;.Id writes straight to this property, so both names
        /// always hold the same value.
        /// </summary>
        public System.Guid FtpProfileId { get; set; }
        public string ProfileName { get; set; }
        public int ConnectionType { get; set; }
        public string HostName { get; set; }
        public int Port { get; set; }
        public int FtpSecurity { get; set; }
        public int ProxyType { get; set; }
        public int ProxyPort { get; set; }
        public string ProxyName { get; set; }
        public string ProxyUserName { get; set; }
        /// <summary>
        /// ToString reports only whether this value is non-empty and never writes its text.
        /// </summary>
        public string ProxyPassword { get; set; }
        public string ProxyBypass { get; set; }
        public bool Passive { get; set; }
        public bool UseClearCommandChannel { get; set; }
        public string CertificatePath { get; set; }
        /// <summary>
        /// Handled like ProxyPassword in ToString: only its presence is shown.
        /// </summary>
        public string CertificatePassword { get; set; }
        public int CertificateStoreLocation { get; set; }
        public int CertificateStoreName { get; set; }
        public int TlsProtocols { get; set; }
        public int TlsCipherSuites { get; set; }
        public int CongestionControlAggression { get; set; }
        public int CongestionControlStrategy { get; set; }
        public string LocalWorkingDirectory { get; set; }
        public string SSHFingerPrint { get; set; }
        public string CertificateHash { get; set; }
        public string ClientIdentifier { get; set; }
        /// <summary>
        /// Flags and Flags2 are kept as raw integers and ToString prints them as plain decimals,
        /// not as named bits.
        /// </summary>
        public int Flags { get; set; }
        public int Flags2 { get; set; }
        /// <summary>
        /// AlterHubId, AlterDate and AlterUser are printed together on the last line of ToString.
        /// </summary>
        public short AlterHubId { get; set; }
        public System.DateTime AlterDate { get; set; }
        public string AlterUser { get; set; }

        /// <summary>
        /// Being virtual lets EF supply a proxy for this collection. ToString never reads it, so
        /// logging a profile does not touch the related root paths.
        /// </summary>
        public virtual ICollection<RootPath> RootPaths { get; set; }

        // Interface implementations
        Guid IIdentifier<Guid>.Id { get { return FtpProfileId; } set { FtpProfileId = value; } }

        /// <summary>
        /// Connection summary for logs. The certificate and proxy passwords are reduced to whether
        /// they are present.
        /// </summary>
        public override string ToString()
        {
            // 2048 is only the starting capacity, and the builder grows if long paths or names
            // exceed it.
            StringBuilder sb = new StringBuilder(2048);
            // The Guid prints in its default hyphenated 36-character form, and a null ProfileName
            // prints as empty text.
            sb.AppendFormat("FtpProfile FtpProfileId={0}, ProfileName={1}", this.FtpProfileId, this.ProfileName);
            sb.AppendFormat(", ConnectionType={0}", this.ConnectionType);
            sb.AppendFormat(", HostName={0}", this.HostName);
            // The n0 format adds culture group separators with no decimals, so a port of 50000
            // prints as "50,000" under en-US.
            sb.AppendFormat(", Port={0:n0}", this.Port);
            sb.AppendFormat(", Passive={0}", this.Passive);

            // Each later section starts on a new line indented four spaces, which gives the header
            // line plus four more lines.
            sb.Append(Environment.NewLine); sb.Append("    ");
            // FtpSecurity and TlsCipherSuites print in hex because they are read as bit sets.
            // TlsProtocols and the flags print as plain decimals.
            sb.AppendFormat("FtpSecurity={0:x}", this.FtpSecurity);
            sb.AppendFormat(", CertificatePath={0}", this.CertificatePath);
            // A null and an empty password both show as "(omitted)". Any non-empty value shows as
            // "(present)" and its text is never written.
            sb.AppendFormat(", CertificatePassword={0}", (this.CertificatePassword ?? "").Length > 0 ? "(present)" : "(omitted)");
            // Store location and store name are printed as numbers, not mapped to enum names.
            sb.AppendFormat(", CertificateStoreLocation={0:n0}", this.CertificateStoreLocation);
            sb.AppendFormat(", CertificateStoreName={0:n0}", this.CertificateStoreName);
            sb.AppendFormat(", CertificateHash={0}", this.CertificateHash);

            sb.Append(Environment.NewLine); sb.Append("    ");
            sb.AppendFormat("ProxyType={0:n0}", this.ProxyType);
            sb.AppendFormat(", ProxyName={0}", this.ProxyName);
            sb.AppendFormat(", ProxyPort={0:n0}", this.ProxyPort);
            // ProxyUserName is never printed, only whether a proxy password is present.
            sb.AppendFormat(", ProxyPassword={0}", (this.ProxyPassword ?? "").Length > 0 ? "(present)" : "(omitted)");
            sb.AppendFormat(", ProxyBypass={0}", this.ProxyBypass);

            sb.Append(Environment.NewLine); sb.Append("    ");
            sb.AppendFormat("TlsProtocols={0}", this.TlsProtocols);
            sb.AppendFormat(", TlsCipherSuites={0:x}", this.TlsCipherSuites);
            sb.AppendFormat(", UseClearCommandChannel={0}", this.UseClearCommandChannel);
            sb.AppendFormat(", SSHFingerPrint={0}", this.SSHFingerPrint);
            sb.AppendFormat(", Flags={0}", this.Flags);

            sb.Append(Environment.NewLine); sb.Append("    ");
            sb.AppendFormat("Flags2={0}", this.Flags2);
            sb.AppendFormat(", CongestionControlAggression={0}", this.CongestionControlAggression);
            sb.AppendFormat(", CongestionControlStrategy={0}", this.CongestionControlStrategy);
            sb.AppendFormat(", ClientIdentifier={0}", this.ClientIdentifier);
            sb.AppendFormat(", LocalWorkingDirectory={0}", this.LocalWorkingDirectory);

            sb.Append(Environment.NewLine); sb.Append("    ");
            sb.AppendFormat("AlterHubId={0}", this.AlterHubId);
            // The custom format uses a 24-hour clock and drops fractional seconds and any time
            // zone, so 2:05:09.7 PM prints as 14:05:09.
            sb.AppendFormat(", AlterDate={0:yyyy-MM-dd HH:mm:ss}", this.AlterDate);
            sb.AppendFormat(", AlterUser={0}", this.AlterUser);
            return sb.ToString();
        }
    }
}
