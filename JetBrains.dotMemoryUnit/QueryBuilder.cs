/*
 * Public entry points turn a caller's filter into the first step of an object or traffic query.
 * Internal helpers wrap a snapshot id, a snapshot pair or a traffic range in a QueryExpression
 * with Operation.None.
 */
using System;

using JetBrains.dotMemoryUnit.Client.Interface;
using JetBrains.dotMemoryUnit.Properties;

namespace JetBrains.dotMemoryUnit {
  public static class QueryBuilder {
    /// <summary>
    /// The filter is invoked without a null check, so a null filter throws NullReferenceException.
    /// </summary>
    public static ObjectSetQuery GetObjects(Func<ObjectProperty, Query> query) {
      return new ObjectSetQuery(new[] {query.Invoke(ObjectProperty.Instance)});
    }

    public static TrafficQuery TrafficQuery(Func<TrafficProperty, Query> query) {
      return new TrafficQuery(new[] {query.Invoke(TrafficProperty.Instance)});
    }

    internal static Query CreateSnapshotQuery(int id) {
      return new QueryExpression(id, Operation.None, ExpressionType.Snapshot);
    }

    internal static Query CreateComparisonQuery(SnapshotPair snapshotPair) {
      return new QueryExpression(snapshotPair, Operation.None, ExpressionType.Comparison);
    }

    /// <summary>
    /// Makes an unfiltered Traffic between the snapshots with ids from and to.
    /// </summary>
    internal static Traffic CreateTrafficQuery(int from, int to) {
      return new Traffic(new Query[] {new QueryExpression(new SnapshotPair(from, to), Operation.None, ExpressionType.Traffic)});
    }

    [Obsolete("Need for <= 2.2 where DotMemoryUnitClient calls this method to create query based on AssertTrafficAttribute")]
    internal static Traffic CreateTrafficQuery(int from, int to, AssertTrafficAttribute attribute) {
      return attribute.CreateQuery(from, to);
    }
  }
}
