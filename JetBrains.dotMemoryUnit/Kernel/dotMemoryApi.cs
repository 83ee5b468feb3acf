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

    public static SnapshotDifference GetDifference(Snapshot snapshot1, Snapshot snapshot2)
    {
      return new SnapshotDifference(snapshot1, snapshot2);
    }

    public static Traffic GetTrafficBetween(Snapshot snapshot1, Snapshot snapshot2)
    {
      return QueryBuilder.CreateTrafficQuery(snapshot1.Id, snapshot2.Id);
    }
  }
}
