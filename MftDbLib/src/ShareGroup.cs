/*
 * Describes a shared folder on a volume that belongs to a staging area and holds a set of access
 * keys. The constructor makes the key set an empty HashSet, so it is not null right after
 * construction. The interface Id reads and writes ShareGroupId.
 */
using System;
using System.Collections.Generic;

namespace MftDbLib
  {
  public class ShareGroup : IIdentifier<Guid>
    {

    /// <summary>
    /// Code can add access keys at once without first creating the collection.
    /// </summary>
    public ShareGroup()
        {
            this.ShareGroupAccessKeys = new HashSet<ShareGroupAccessKey>();
        }
        public Guid StagingAreaId { get; set; }
        public Guid ShareGroupId { get; set; }
        public string GroupName { get; set; }
        public int VolumeId { get; set; }
        public long FolderId { get; set; }
        public string SharedPath { get; set; }
        public System.DateTime Expiration { get; set; }
        public int Flags { get; set; }
        public short AlterHubId { get; set; }
        public System.DateTime AlterDate { get; set; }
        public string AlterUser { get; set; }

        /// <summary>
        /// The virtual navigation members let a derived type override them.
        /// </summary>
        public virtual ICollection<ShareGroupAccessKey> ShareGroupAccessKeys { get; set; }
        public virtual StagingArea StagingArea { get; set; }

        Guid IIdentifier<Guid>.Id
          {
          get { return ShareGroupId; }
          set { ShareGroupId = value; }
          }
    }
  }
