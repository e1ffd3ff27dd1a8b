/*
 * A class whose only member is a settable Guid, AlertId.
 */
using System;

namespace MftDbLib
  {
  public class Alert
    {
    public Guid AlertId { get; set; }
    }
  }
