/*
 * A class whose only member is a settable Guid, CompletedActionId.
 */
using System;

namespace MftDbLib
  {
  public class CompletedAction
    {
    public Guid CompletedActionId { get; set; }
    }
  }
