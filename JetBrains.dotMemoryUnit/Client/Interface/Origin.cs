/*
 * Which snapshot of a comparison the survived objects are read from.
 */
namespace JetBrains.dotMemoryUnit.Client.Interface
{
  public enum Origin
  {
    OldSnapshot,
    NewSnapshot
  }
}
