/*
 * How a query step compares its argument: not at all, by equality, or by a pattern with * wildcards.
 */
namespace JetBrains.dotMemoryUnit.Client.Interface
{
  public enum Operation
  {
    None,
    Is,
    Like
  }
}
