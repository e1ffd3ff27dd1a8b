/*
 * Holds one time window as plain data, tied to an IntervalSet by IntervalSetId: float start and
 * end times, a PriorityAdjust, one flag per weekday, Flags and the last-change stamp.
 */
using System;

namespace MftDbLib
  {
  public class Interval
    {
    public Guid IntervalId { get; set; }
    public Guid IntervalSetId { get; set; }
    /// <summary>
    /// Nothing here checks the unit or range of StartTime and EndTime, or that the end is after the
    /// start.
    /// </summary>
    public float StartTime { get; set; }
    public float EndTime { get; set; }
    public short PriorityAdjust { get; set; }
    public bool UseOnSunday { get; set; }
    public bool UseOnMonday { get; set; }
    public bool UseOnTuesday { get; set; }
    public bool UseOnWednesday { get; set; }
    public bool UseOnThursday { get; set; }
    public bool UseOnFriday { get; set; }
    public bool UseOnSaturday { get; set; }
    public int Flags { get; set; }
    public short AlterHubId { get; set; }
    public DateTime AlterDate { get; set; }
    public string AlterUser { get; set; }
    }
  }
