/*
 * An immutable chain of object filters; each step returns a new query that keeps the old steps.
 */
#region

using System;
using JetBrains.dotMemoryUnit.Client.Interface;
using JetBrains.dotMemoryUnit.Properties;
using JetBrains.dotMemoryUnit.Util;

#endregion

namespace JetBrains.dotMemoryUnit
{
  public struct ObjectSetQuery
  {
    private readonly Query[] myExpressions;

    internal ObjectSetQuery(Query[] expressions)
    {
      myExpressions = expressions;
    }

    /// <summary>
    /// Invokes the filter on the shared ObjectProperty instance, so a null filter throws
    /// NullReferenceException.
    /// </summary>
    public ObjectSetQuery GetObjects(Func<ObjectProperty, Query> query)
    {
      return new ObjectSetQuery(Expressions.Concat(query(ObjectProperty.Instance)));
    }

    internal Query[] Expressions => myExpressions;
  }
}
