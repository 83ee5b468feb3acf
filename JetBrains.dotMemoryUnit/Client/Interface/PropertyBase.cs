/*
 * The filters shared by object and traffic queries: by type, by implemented interface, by namespace.
 * Types are passed on by full name; generic type definitions go in their own Open* expression.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JetBrains.dotMemoryUnit.Client.Interface
{
  public abstract class PropertyBase
  {
    public TypeProperty Type { get; } = new TypeProperty();

    public InterfaceProperty Interface { get; } = new InterfaceProperty();

    public NamespaceProperty Namespace { get; } = new NamespaceProperty();

    internal static Query CreateQuery(Type[] types, ExpressionType closedType, ExpressionType openType)
    {
      if (types == null || types.Length == 0) throw new ArgumentException("At least one type is required", nameof(types));

      var queries = new List<Query>();
      var closed = types.Where(x => !x.IsGenericTypeDefinition).Select(x => x.FullName).ToArray();
      var open = types.Where(x => x.IsGenericTypeDefinition).Select(x => x.FullName).ToArray();
      if (closed.Length > 0)
        queries.Add(new QueryExpression(closed, Operation.Is, closedType));
      if (open.Length > 0)
        queries.Add(new QueryExpression(open, Operation.Is, openType));
      return queries.Count == 1 ? queries[0] : Union.Create(queries);
    }
  }

  public class TypeProperty
  {
    public Query Is(params Type[] types) =>
      PropertyBase.CreateQuery(types, ExpressionType.Type, ExpressionType.OpenGenericType);
  }

  public class InterfaceProperty
  {
    public Query Is(params Type[] interfaces) =>
      PropertyBase.CreateQuery(interfaces, ExpressionType.Interface, ExpressionType.OpenGenericInterface);
  }

  public class NamespaceProperty
  {
    /// <summary>
    /// Each pattern is a namespace in which * stands for any text.
    /// </summary>
    public Query Like(params string[] namespaces) => new QueryExpression(namespaces, Operation.Like, ExpressionType.Namespace);
  }
}
