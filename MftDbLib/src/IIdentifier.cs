/*
 * Declares a contract that exposes a read-write key of type T as Id.
 */
namespace MftDbLib
  {
  public interface IIdentifier<T>
    {
    T Id { get; set; }
    }
  }
