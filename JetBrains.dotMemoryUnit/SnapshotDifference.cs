/*
 * Compares two snapshots by holding one comparison expression built from their ids. Each getter
 * starts a new ObjectSet from that comparison plus a step that selects new, dead or surviving
 * memory. When a filter is given, it is evaluated on ObjectProperty.Instance and appended as a
 * final step.
 */
using System;

using JetBrains.dotMemoryUnit.Client.Interface;
using JetBrains.dotMemoryUnit.Kernel;
using JetBrains.dotMemoryUnit.Properties;
using JetBrains.dotMemoryUnit.Util;

namespace JetBrains.dotMemoryUnit {
  public struct SnapshotDifference {
    private readonly Query myComparisonExpression;

    internal SnapshotDifference(Snapshot oldSnapshot, Snapshot newSnapshot) {
      myComparisonExpression = QueryBuilder.CreateComparisonQuery(new SnapshotPair(oldSnapshot.Id, newSnapshot.Id));
    }

    public ObjectSet GetNewObjects(Func<ObjectProperty, Query> query = null) {
      var result = new ObjectSet(myComparisonExpression, new QueryExpression(null, Operation.None, ExpressionType.NewMemory));
      // A null filter returns the unfiltered set.
      return query == null ? result : new ObjectSet(result.Expressions.Concat(query.Invoke(ObjectProperty.Instance)));
    }

    public ObjectSet GetDeadObjects(Func<ObjectProperty, Query> query = null) {
      var result = new ObjectSet(myComparisonExpression, new QueryExpression(null, Operation.None, ExpressionType.DeadMemory));
      return query == null ? result : new ObjectSet(result.Expressions.Concat(query.Invoke(ObjectProperty.Instance)));
    }

    /// <summary>
    /// Lets a caller pass only a filter, with the origin fixed at NewSnapshot.
    /// </summary>
    public ObjectSet GetSurvivedObjects(Func<ObjectProperty, Query> query) {
      return GetSurvivedObjects(Origin.NewSnapshot, query);
    }

    /// <summary>
    /// The origin becomes the argument of the SurvivedMemory expression.
    /// </summary>
    public ObjectSet GetSurvivedObjects(Origin from = Origin.NewSnapshot, Func<ObjectProperty, Query> query = null) {
      var result = new ObjectSet(myComparisonExpression, new QueryExpression(from, Operation.None, ExpressionType.SurvivedMemory));
      return query == null ? result : new ObjectSet(result.Expressions.Concat(query.Invoke(ObjectProperty.Instance)));
    }
  }
}
