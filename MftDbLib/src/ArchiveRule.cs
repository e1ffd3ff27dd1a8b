/*
 * Holds a named archive rule as plain data: ArchiveRetention and RecentVersions counts, a Flags
 * int, and the hub, date and user of its last change.
 */
using System;

namespace MftDbLib
  {
  public class ArchiveRule
    {
    public Guid ArchiveRuleId { get; set; }
    public string ArchiveRuleName { get; set; }
    public int ArchiveRetention { get; set; }
    public int RecentVersions { get; set; }
    public int Flags { get; set; }
    public short AlterHubId { get; set; }
    public DateTime AlterDate { get; set; }
    public string AlterUser { get; set; }
    }
  }
