/*
 * Holds one row describing a file or folder: its numeric id, an optional parent folder id, its
 * volume, a folder flag, three forms of its path, flag bits and its root group. It is an Entity
 * Framework entity reached through MftEntities, with navigation properties to a collection and a
 * single reference of its own type, to its RootGroup and to its FileState rows. The constructor
 * starts both collections empty, and ToString renders the values as two lines of diagnostic text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using static SPIStdEnumLib.MFTEnums;

namespace MftDbLib
{
    public partial class FileIdDefinition : IIdentifier<Int64>
    {
        public FileIdDefinition()
        {
            // Starting with empty sets lets callers add related rows without a null check, so a
            // new object reports zero related rows instead of null.
            this.FileIdDefinitions1 = new HashSet<FileIdDefinition>();
            this.FileStates = new HashSet<FileState>();
        }

        public long FileId { get; set; }
        public Nullable<long> ParentFolderId { get; set; }
        public int VolumeId { get; set; }
        public bool IsFolder { get; set; }
        public string FullPathKey { get; set; }
        public string FullPath { get; set; }
        public string FullPathUpper { get; set; }
        public int Flags { get; set; }
        public int RootGroupId { get; set; }

        public virtual ICollection<FileIdDefinition> FileIdDefinitions1 { get; set; }
        public virtual FileIdDefinition FileIdDefinition1 { get; set; }
        public virtual RootGroup RootGroup { get; set; }
        public virtual ICollection<FileState> FileStates { get; set; }

        // Interface implementation
        Int64 IIdentifier<Int64>.Id { get { return FileId; } set { FileId = value; } }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(2048);
            sb.AppendFormat("FileIdDefinition VolumeId={0:n0}", this.VolumeId);
            sb.AppendFormat(", RootGroupId={0:n0}", this.RootGroupId);
            // An unset ParentFolderId prints as 0, the same text a stored 0 would give.
            sb.AppendFormat(", ParentFolderId={0:n0}", this.ParentFolderId.GetValueOrDefault());
            sb.AppendFormat(", FileId={0:n0}", this.FileId);
            sb.AppendFormat(", IsFolder={0}", this.IsFolder);
            // The cast is for display only; a value that the named FileIdDefinition_Flags members
            // cannot fully express prints as a plain number.
            sb.AppendFormat(", Flags={0}", (FileIdDefinition_Flags)this.Flags);
            sb.Append(Environment.NewLine);
            sb.AppendFormat("    FullPath={0}", this.FullPath);
            sb.Append(Environment.NewLine);
            sb.AppendFormat("    FullPathUpper={0}", this.FullPathUpper);
            sb.AppendFormat(", FullPathKey={0}", this.FullPathKey);
            return sb.ToString();
        }
    }
}
