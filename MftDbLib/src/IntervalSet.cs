/*
 * Holds a named set as plain data, which Interval rows point to through IntervalSetId, with Flags
 * and its last-change stamp.
 */
using System;

namespace MftDbLib
  {
  public class IntervalSet
    {
    public Guid IntervalSetId { get; set; }
    public string IntervalSetName { get; set; }
    public int Flags { get; set; }
    public short AlterHubId { get; set; }
    public DateTime AlterDate { get; set; }
    public string AlterUser { get; set; }
    }
  }
