/*
 * A heap snapshot taken by the profiler, known by its id; objects of it can be queried.
 */
using System;
using JetBrains.dotMemoryUnit.Client.Interface;

namespace JetBrains.dotMemoryUnit.Kernel
{
  [Serializable]
  public class Snapshot
  {
    internal static readonly Snapshot Invalid = new Snapshot(-1);

    internal Snapshot(int id)
    {
      Id = id;
    }

    internal int Id { get; }

    public ObjectSet GetObjects(Func<ObjectProperty, Query> query)
    {
      return new ObjectSet(QueryBuilder.CreateSnapshotQuery(Id), query(ObjectProperty.Instance));
    }
  }
}
