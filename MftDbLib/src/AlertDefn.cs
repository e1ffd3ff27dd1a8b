/*
 * A class whose only member is a settable Guid, AlertDefnId.
 */
using System;

namespace MftDbLib
  {
  public class AlertDefn
    {
    public Guid AlertDefnId { get; set; }
    }
  }
