/*
 * Describes a staging location given by a volume, a folder and a path, and the share groups placed
 * in it. The constructor starts ShareGroups as an empty set. The interface Id maps to
 * StagingAreaId, which ShareGroup also carries to refer back to its staging area.
 */
using System;
using System.Collections.Generic;

namespace MftDbLib
  {
  public class StagingArea : IIdentifier<Guid>
    {

    public StagingArea()
        {
            this.ShareGroups = new HashSet<ShareGroup>();
        }

        public Guid StagingAreaId { get; set; }
        public string StagingAreaName { get; set; }
        public int VolumeId { get; set; }
        public long FolderId { get; set; }
        public string StagingPath { get; set; }
        public int Flags { get; set; }

        public short AlterHubId { get; set; }

        public DateTime AlterDate { get; set; }

        public string AlterUser { get; set; }

        public virtual ICollection<ShareGroup> ShareGroups { get; set; }

        Guid IIdentifier<Guid>.Id
          {
          get { return StagingAreaId; }
          set { StagingAreaId = value; }
          }
    }
  }
