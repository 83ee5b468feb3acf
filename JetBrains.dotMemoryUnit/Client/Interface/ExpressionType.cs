/*
 * What a query step selects: a source of objects (a snapshot, a comparison of two, traffic between
 * two), a part of a comparison (new, dead, survived), a filter, or the objects a set retains.
 */
namespace JetBrains.dotMemoryUnit.Client.Interface
{
  public enum ExpressionType
  {
    Snapshot,
    Comparison,
    Traffic,
    NewMemory,
    DeadMemory,
    SurvivedMemory,
    Type,
    OpenGenericType,
    Interface,
    OpenGenericInterface,
    Namespace,
    RetainedObjectSet
  }
}
