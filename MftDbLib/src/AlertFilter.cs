/*
 * A class whose only member is a settable Guid, AlertFilterId.
 */
using System;

namespace MftDbLib
  {
  public class AlertFilter
    {
    public Guid AlertFilterId { get; set; }
    }
  }
