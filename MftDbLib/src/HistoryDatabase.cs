/*
 * Holds one row describing a history database: its id, its server, database and failover server
 * names, two further string values, flag bits, and who last altered it and when. ToString renders
 * these as three lines of diagnostic text.
 */
using System;
using System.Text;
using LandaRia;
using static SPIStdEnumLib.MFTEnums;

namespace MftDbLib
{
    public partial class HistoryDatabase : IIdentifier<int>
    {
        public int DbId { get; set; }
        public string DBServer { get; set; }
        public string DBDatabase { get; set; }
        public string DBFailoverServer { get; set; }
        public string DBReg1 { get; set; }
        public string DBReg2 { get; set; }
        public int Flags { get; set; }
        public short AlterHubId { get; set; }
        public System.DateTime AlterDate { get; set; }
        public string AlterUser { get; set; }

        // Interface implementations
        int IIdentifier<int>.Id { get { return DbId; } set { DbId = value; } }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(2048);
            sb.AppendFormat("HistoryDatabase DbId={0:n0}", this.DbId);
            sb.AppendFormat(", DBServer={0}", this.DBServer);
            sb.AppendFormat(", DBDatabase={0}", this.DBDatabase);
            sb.AppendFormat(", DBFailoverServer={0}", this.DBFailoverServer);
            sb.Append(Environment.NewLine); sb.Append("    ");
            sb.AppendFormat("Flags={0}", (HistoryDatabase_Flags)this.Flags);

            // The two DBReg values are not printed in full; each is passed through SPIBase.Left
            // with a count of 2, and only that result appears in the text.
            sb.AppendFormat(", DBReg1={0}", SPIBase.Left(this.DBReg1, 2));
            sb.AppendFormat(", DBReg2={0}", SPIBase.Left(this.DBReg2, 2));

            sb.Append(Environment.NewLine); sb.Append("    ");
            sb.AppendFormat("AlterHubId={0}", this.AlterHubId);
            // AlterDate is printed to the second, without fractions.
            sb.AppendFormat(", AlterDate={0:yyyy-MM-dd HH:mm:ss}", this.AlterDate);
            sb.AppendFormat(", AlterUser={0}", this.AlterUser);
            return sb.ToString();
        }
    }
}
