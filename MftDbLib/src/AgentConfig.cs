using System;

namespace MftDbLib
  {
  /// <summary>A listener of an agent (server); AgentId is the owning Servers.ServerId.</summary>
  public class AgentConfig
    {
    public Guid AgentConfigId { get; set; }
    public int AgentId { get; set; }
    public int BindingType { get; set; }
    public int EncryptionType { get; set; }
    public int Flags { get; set; }
    public int PortNumber { get; set; }
    public string ListenAccessName { get; set; }
    public short AlterHubId { get; set; }
    public DateTime AlterDate { get; set; }
    public string AlterUser { get; set; }
    }
  }
