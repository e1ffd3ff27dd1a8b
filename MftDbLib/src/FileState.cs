/*
 * Holds one recorded state of a file: its identifiers, names, three dates, attribute and flag
 * bits, hash, size, two security byte arrays, archive and encryption numbers and who altered it,
 * with a navigation property to its FileIdDefinition. Clone makes a copy whose byte arrays are new
 * buffers, so editing the copy's Security or ArchiveSecurity leaves the original untouched.
 * ToString renders the values as several lines of diagnostic text and shows only the lengths of
 * the byte arrays.
 */
using System;
using System.IO;
using System.Text;
using static SPIStdEnumLib.MFTEnums;

namespace MftDbLib
{
    public partial class FileState : IIdentifier<long>
    {
        public long FileId { get; set; }
        public long FileInstanceId { get; set; }
        public long ParentFolderId { get; set; }
        public long NameChangeId { get; set; }
        public Nullable<long> FRN1 { get; set; }
        public Nullable<long> FRN2 { get; set; }
        public int VolumeId { get; set; }
        public string FileNameKey { get; set; }
        public string FileName { get; set; }
        public System.Guid RootPathId { get; set; }
        public System.DateTime ModificationDate { get; set; }
        public System.DateTime FileCreationDate { get; set; }
        public System.DateTime EventDate { get; set; }
        public int Attributes { get; set; }
        public int Flags { get; set; }
        public string FileHash { get; set; }
        public byte[] Security { get; set; }
        public byte[] ArchiveSecurity { get; set; }
        public long FileSize { get; set; }
        public int ArchiveNumber { get; set; }
        public Nullable<int> EncryptionId { get; set; }
        public Int16 AlterHubId { get; set; }
        public string AlterUser { get; set; }
        public int RootGroupId { get; set; }

        public virtual FileIdDefinition FileIdDefinition { get; set; }

        // Interface implementations
        Int64 IIdentifier<Int64>.Id { get { return FileId; } set { FileId = value; } }

        /// <summary>
        /// Copies the scalar and string properties one by one. The FileIdDefinition navigation
        /// property is not assigned, so the clone carries no link to a FileIdDefinition object.
        /// </summary>
        public FileState Clone()
        {
            FileState fsNew = new FileState();

            fsNew.AlterHubId = this.AlterHubId;
            fsNew.AlterUser = this.AlterUser;
            fsNew.ArchiveNumber = this.ArchiveNumber;
            fsNew.Attributes = this.Attributes;
            fsNew.EncryptionId = this.EncryptionId;
            fsNew.EventDate = this.EventDate;
            fsNew.FileCreationDate = this.FileCreationDate;
            fsNew.FileHash = this.FileHash;
            fsNew.FileId = this.FileId;
            fsNew.FileInstanceId = this.FileInstanceId;
            fsNew.FileName = this.FileName;
            fsNew.FileNameKey = this.FileNameKey;
            fsNew.FileSize = this.FileSize;
            fsNew.Flags = this.Flags;
            fsNew.FRN1 = this.FRN1;
            fsNew.FRN2 = this.FRN2;
            fsNew.ModificationDate = this.ModificationDate;
            fsNew.NameChangeId = this.NameChangeId;
            fsNew.ParentFolderId = this.ParentFolderId;
            fsNew.RootGroupId = this.RootGroupId;
            fsNew.RootPathId = this.RootPathId;
            fsNew.VolumeId = this.VolumeId;

            // A null array stays null in the copy, while an empty array becomes a new empty array,
            // so the copy keeps the difference between null and empty. Array.Copy is skipped only
            // when there is nothing to copy.
            if (this.Security != null)
            {
                fsNew.Security = new byte[this.Security.Length];
                if (this.Security.Length > 0)
                    Array.Copy(this.Security, fsNew.Security, this.Security.Length);
            }
            if (this.ArchiveSecurity != null)
            {
                fsNew.ArchiveSecurity = new byte[this.ArchiveSecurity.Length];
                if (this.ArchiveSecurity.Length > 0)
                    Array.Copy(this.ArchiveSecurity, fsNew.ArchiveSecurity, this.ArchiveSecurity.Length);
            }

            return fsNew;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(2048);
            sb.AppendFormat("FileState VolumeId={0:n0}", this.VolumeId);
            sb.AppendFormat(", FileId={0:n0}", this.FileId);
            sb.AppendFormat(", FileInstanceId={0:n0}", this.FileInstanceId);
            sb.AppendFormat(", RootGroupId={0:n0}", this.RootGroupId);
            sb.AppendFormat(", RootPathId={0}", this.RootPathId);

            sb.Append(Environment.NewLine); sb.Append("    ");
            sb.AppendFormat("ParentFolderId={0:n0}", this.ParentFolderId);
            sb.AppendFormat(", FileName={0}", this.FileName);
            sb.AppendFormat(", FileNameKey={0}", this.FileNameKey);

            // With FRN2 equal to 0, FRN1 prints as 16 padded hex digits, so FRN1=0x1A gives
            // FRN=0x000000000000001a. Otherwise FRN1 prints unpadded, followed by FRN2 padded to
            // 16 digits, so FRN1=0x1A and FRN2=0x5 give FRN=0x1a0000000000000005. A null FRN2 also
            // takes the second branch and formats as empty text, giving FRN=0x1a.
            if (this.FRN1.HasValue)
            {
                sb.Append(Environment.NewLine); sb.Append("    ");
                if (this.FRN2 == 0)
                    sb.AppendFormat("FRN=0x{0:x16}", this.FRN1);
                else
                    sb.AppendFormat("FRN=0x{0:x}{1:x16}", this.FRN1, this.FRN2);
            }

            sb.Append(Environment.NewLine); sb.Append("    ");
            // FFF prints milliseconds without trailing zeros, so a fraction of 500 ms shows as .5.
            sb.AppendFormat("ModificationDate={0:yyyy-MM-dd HH:mm:ss.FFF}", this.ModificationDate);
            sb.AppendFormat(", FileCreationDate={0:yyyy-MM-dd HH:mm:ss.FFF}", this.FileCreationDate);
            sb.AppendFormat(", EventDate={0:yyyy-MM-dd HH:mm:ss.FFF}", this.EventDate);

            sb.Append(Environment.NewLine); sb.Append("    ");
            // Attributes is cast to System.IO.FileAttributes and Flags to FileState_Flags so the
            // text shows member names instead of raw integers.
            sb.AppendFormat("Attributes={0}", (FileAttributes)this.Attributes);
            sb.AppendFormat(", Flags={0}", (FileState_Flags)this.Flags);
            sb.AppendFormat(", NameChangeId={0:n0}", this.NameChangeId);

            sb.Append(Environment.NewLine); sb.Append("    ");
            sb.AppendFormat("ArchiveNumber={0:n0}", this.ArchiveNumber);
            sb.AppendFormat(", FileSize={0:n0}", this.FileSize);
            sb.AppendFormat(", FileHash={0}", this.FileHash);
            // Only the lengths of the security buffers are printed, and a null buffer prints 0,
            // the same as an empty one.
            int isec = 0;
            if (this.Security != null) isec = this.Security.Length;
            sb.AppendFormat(", Security.Length={0:n0}", isec);
            int iasec = 0;
            if (this.ArchiveSecurity != null) iasec = this.ArchiveSecurity.Length;
            sb.AppendFormat(", ArchiveSecurity.Length={0:n0}", iasec);

            sb.Append(Environment.NewLine); sb.Append("    ");
            // A null EncryptionId prints the text (Nothing) instead of an empty value.
            sb.AppendFormat("EncryptionId={0}", this.EncryptionId == null ? "(Nothing)" : this.EncryptionId.ToString());
            sb.AppendFormat(", AlterHubId={0}", this.AlterHubId);
            sb.AppendFormat(", AlterUser={0}", this.AlterUser);
            return sb.ToString();
        }
    }
}
