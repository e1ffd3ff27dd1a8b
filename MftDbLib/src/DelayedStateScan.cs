using System;

namespace MftDbLib
  {
  /// <summary>Keyed by the RootPathId whose delayed state scan is pending.</summary>
  public class DelayedStateScan
    {
    public Guid RootPathId { get; set; }
    }
  }
