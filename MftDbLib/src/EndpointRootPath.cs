/*
 * A class whose only member is a settable Guid, EndpointRootPathId.
 */
using System;

namespace MftDbLib
  {
  public class EndpointRootPath
    {
    public Guid EndpointRootPathId { get; set; }
    }
  }
