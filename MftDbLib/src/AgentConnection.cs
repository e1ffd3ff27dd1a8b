/*
 * Holds one route as plain data: the three int agent ids, the Guid of its agent config and an
 * access name, throughput, latency and limit figures, priority, timeout and the last change date.
 * Every property can be set freely, with no checks.
 */
using System;

namespace MftDbLib
  {
  /// <summary>A route between two agents; the *AgentId members are Servers.ServerId values.</summary>
  public class AgentConnection
    {
    public Guid ConnectionId { get; set; }
    public int SourceAgentId { get; set; }
    public int DestAgentId { get; set; }
    public int RoutingAgentId { get; set; }
    public Guid AgentConfigId { get; set; }
    public string AccessName { get; set; }
    public float BestBytesPerMS { get; set; }
    public int Compression { get; set; }
    public float Latency { get; set; }
    public float LimitBytesPerMS { get; set; }
    public float LimitPercentOfNet { get; set; }
    /// <summary>
    /// PerformanceTestDate and AlterDate stay at DateTime.MinValue until set, because nothing in
    /// this class fills them.
    /// </summary>
    public DateTime PerformanceTestDate { get; set; }
    public short Priority { get; set; }
    public string SendIPAddress { get; set; }
    public short TimeoutSeconds { get; set; }
    public int Flags { get; set; }
    public DateTime AlterDate { get; set; }
    }
  }
