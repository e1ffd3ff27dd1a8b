/*
 * A class whose only member is a settable Guid, AgentAdapterId.
 */
using System;

namespace MftDbLib
  {
  public class AgentAdapter
    {
    public Guid AgentAdapterId { get; set; }
    }
  }
