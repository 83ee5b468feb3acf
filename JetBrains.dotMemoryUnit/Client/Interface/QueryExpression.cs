/*
 * A query step: what it selects (ExpressionType), how (Operation) and its operand (Argument), for
 * example a snapshot id, a SnapshotPair, an Origin or an array of type names.
 */
using System;

namespace JetBrains.dotMemoryUnit.Client.Interface
{
  [Serializable]
  public class QueryExpression : Query
  {
    public QueryExpression(object argument, Operation operation, ExpressionType expressionType)
    {
      Argument = argument;
      Operation = operation;
      ExpressionType = expressionType;
    }

    public object Argument { get; }

    public Operation Operation { get; }

    public ExpressionType ExpressionType { get; }
  }
}
