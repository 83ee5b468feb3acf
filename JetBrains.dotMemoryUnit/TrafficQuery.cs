/*
 * An immutable chain of traffic filters; each Where call returns a new query with one more step.
 */
using System;

using JetBrains.dotMemoryUnit.Client.Interface;
using JetBrains.dotMemoryUnit.Properties;
using JetBrains.dotMemoryUnit.Util;

namespace JetBrains.dotMemoryUnit {
  public struct TrafficQuery {
    private readonly Query[] myExpressions;

    internal TrafficQuery(Query[] expressions) {
      myExpressions = expressions;
    }

    /// <summary>
    /// A null filter is rejected here before it is invoked.
    /// </summary>
    public TrafficQuery Where(Func<TrafficProperty, Query> query) {
      if (query == null) throw new ArgumentNullException("query");

      return new TrafficQuery(Expressions.Concat(query(TrafficProperty.Instance)));
    }

    internal Query[] Expressions => myExpressions;
  }
}
