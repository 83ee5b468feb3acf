/*
 * A query step that keeps the objects matched by any of its queries. Nested unions are flattened.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JetBrains.dotMemoryUnit.Client.Interface
{
  [Serializable]
  public class Union : Query
  {
    private Union(Query[] queries)
    {
      Queries = queries;
    }

    public Query[] Queries { get; }

    public static Union Create(IEnumerable<Query> queries)
    {
      return new Union(queries.SelectMany(x => x is Union union ? union.Queries : new[] {x}).ToArray());
    }
  }
}
