namespace MftDbLib
  {
  /// <summary>Keyed by EncryptionId, the id that FileState.EncryptionId refers to.</summary>
  public class EncryptionKey
    {
    public int EncryptionId { get; set; }
    }
  }
