/*
 * A class whose only member is a settable Guid, JobStatisticId.
 */
using System;

namespace MftDbLib
  {
  public class JobStatistic
    {
    public Guid JobStatisticId { get; set; }
    }
  }
