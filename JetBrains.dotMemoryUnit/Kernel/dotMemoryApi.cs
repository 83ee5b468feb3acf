/*
 * Takes snapshots through the proxy and compares two of them, the older first.
 */
namespace JetBrains.dotMemoryUnit.Kernel
{
  internal static class dotMemoryApi
  {
    public static Snapshot GetSnapshot()
    {
      return new Memory(Client.DotMemoryUnitProxy.GetSnapshot());
    }

    public static SnapshotDifference GetDifference(Snapshot oldSnapshot, Snapshot newSnapshot)
    {
      return new SnapshotDifference(oldSnapshot, newSnapshot);
    }

    public static Traffic GetTrafficBetween(Snapshot oldSnapshot, Snapshot newSnapshot)
    {
      return QueryBuilder.CreateTrafficQuery(oldSnapshot.Id, newSnapshot.Id);
    }
  }
}
