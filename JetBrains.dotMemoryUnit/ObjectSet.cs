/*
 * A serializable set of objects described as a chain of query expressions.
 */
using System;
using System.Linq;

using JetBrains.dotMemoryUnit.Client.Interface;
using JetBrains.dotMemoryUnit.Properties;
using JetBrains.dotMemoryUnit.Util;

namespace JetBrains.dotMemoryUnit {
  [Serializable]
  public class ObjectSet : ObjectSetBase {
    internal ObjectSet(params Query[] expressions) : base(expressions) { }

    /// <summary>
    /// Returns a new set whose chain is this one followed by a retained-object-set step.
    /// </summary>
    public ObjectSet GetExclusivelyRetainedObjects() {
      return new ObjectSet(Expressions.Concat(new QueryExpression(null, Operation.None, ExpressionType.RetainedObjectSet)));
    }
  }
}
