/*
 * A class whose only member is a settable Guid, IntervalSizeFilterId.
 */
using System;

namespace MftDbLib
  {
  public class IntervalSizeFilter
    {
    public Guid IntervalSizeFilterId { get; set; }
    }
  }
