/*
 * Describes an SMTP sending profile that alert definitions refer to through AlertDefns. ToString
 * writes three lines: connection details, sender details with Flags, and alteration details. The
 * two register fields are never printed as values; a null or empty one shows as (omitted) and any
 * other shows as (present). The interface Id reads and writes SMTPProfileId.
 */
using System;
using System.Collections.Generic;
using System.Text;
using SPIStdEnumLib;

namespace MftDbLib
  {
  public class SmtpProfile : IIdentifier<System.Guid>
    {
    public SmtpProfile()
      {
      // Starts with an empty set so callers can add alert definitions without a null check.
      this.AlertDefns = new HashSet<AlertDefn>();
      }

        public System.Guid SMTPProfileId { get; set; }
        public string ProfileName { get; set; }
        public string SmtpAddress { get; set; }
        public string SmtpRegister1 { get; set; }
        public string SmtpRegister2 { get; set; }
        public int SmtpPort { get; set; }
        public string SenderName { get; set; }
        public string SenderAddress { get; set; }
        public string ReplyAddress { get; set; }
        public int Flags { get; set; }
        public short AlterHubId { get; set; }
        public System.DateTime AlterDate { get; set; }
        public string AlterUser { get; set; }

        public virtual ICollection<AlertDefn> AlertDefns { get; set; }

        Guid IIdentifier<Guid>.Id
          {
          get { return this.SMTPProfileId; }
          set { this.SMTPProfileId = value; }
          }

    public override String ToString()
      {
      StringBuilder sb = new StringBuilder(2048);

      sb.AppendFormat("SmtpProfile SMTPProfileId={0}, ProfileName={1}", SMTPProfileId, ProfileName);
      sb.AppendFormat(", SmtpAddress={0}", SmtpAddress);
      // SmtpPort uses n0, so 25 prints as 25 and 2525 prints as 2,525 in en-US.
      sb.AppendFormat(", SmtpPort={0:n0}", SmtpPort);
      // The null-coalescing check treats null the same as an empty string, so neither case throws.
      sb.AppendFormat(", SmtpRegister1={0}", (SmtpRegister1 ?? String.Empty).Length > 0 ? "(present)" : "(omitted)");
      sb.AppendFormat(", SmtpRegister2={0}", (SmtpRegister2 ?? String.Empty).Length > 0 ? "(present)" : "(omitted)");

      sb.AppendLine();
      sb.Append("    ");
      sb.AppendFormat("SenderName={0}", SenderName);
      sb.AppendFormat(", SenderAddress={0}", SenderAddress);
      sb.AppendFormat(", ReplyAddress={0}", ReplyAddress);
      // The cast shows Flags by enum name, or the raw number when bits have no name.
      sb.AppendFormat(", Flags={0}", (MFTEnums.SmtpProfile_Flags)Flags);

      sb.AppendLine();
      sb.Append("    ");
      sb.AppendFormat("AlterHubId={0}", AlterHubId);
      // AlterDate is printed as stored, with a 24-hour clock and no conversion to local time.
      sb.AppendFormat(", AlterDate={0:yyyy-MM-dd HH:mm:ss}", AlterDate);
      sb.AppendFormat(", AlterUser={0}", AlterUser);

      return sb.ToString();
      }

    }
}
