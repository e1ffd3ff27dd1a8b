/*
 * Holds one interval of an archive rule as plain data, tied to the rule by ArchiveRuleId, with
 * IntervalEnd, MaxVersions, Flags and the last-change stamp.
 */
using System;

namespace MftDbLib
  {
  public class ArchiveRuleInterval
    {
    public Guid ArchiveRuleIntervalId { get; set; }
    public Guid ArchiveRuleId { get; set; }
    public int IntervalEnd { get; set; }
    public int MaxVersions { get; set; }
    public int Flags { get; set; }
    public short AlterHubId { get; set; }
    public DateTime AlterDate { get; set; }
    public string AlterUser { get; set; }
    }
  }
