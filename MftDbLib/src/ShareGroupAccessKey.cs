/*
 * Links one share group to one access key. The composite interface Id pairs the ShareGroupId Guid
 * with the AccessKey Guid, and the tuple setter writes both at once.
 */
using System;

namespace MftDbLib
  {
  public class ShareGroupAccessKey : IIdentifier<(Guid ShareGroupId, Guid AccessKey)>
    {
        public System.Guid ShareGroupId { get; set; }
        /// <summary>
        /// This Guid is the key part. The AccessKey1 member below is a separate object reference
        /// and is not part of Id.
        /// </summary>
        public System.Guid AccessKey { get; set; }
        public System.DateTime Expiration { get; set; }
        public int Flags { get; set; }
        public short AlterHubId { get; set; }
        public System.DateTime AlterDate { get; set; }
        public string AlterUser { get; set; }

        public virtual AccessKey AccessKey1 { get; set; }
        public virtual ShareGroup ShareGroup { get; set; }

        (Guid ShareGroupId, Guid AccessKey) IIdentifier<(Guid ShareGroupId, Guid AccessKey)>.Id
          {
          get { return (ShareGroupId, AccessKey); }
          set => (ShareGroupId, AccessKey) = value;
          }
    }
  }
