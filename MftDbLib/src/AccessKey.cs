/*
 * A class whose only member is a settable Guid, AccessKeyId.
 */
using System;

namespace MftDbLib
  {
  public class AccessKey
    {
    public Guid AccessKeyId { get; set; }
    }
  }
