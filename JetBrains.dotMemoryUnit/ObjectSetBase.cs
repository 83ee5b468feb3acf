/*
 * A set of objects described as a chain of query expressions. The profiler evaluates the chain on
 * the first read of the count, size, text or per-type breakdown, and that result is kept.
 */
using System;
using System.Linq;
using JetBrains.dotMemoryUnit.Client;
using JetBrains.dotMemoryUnit.Client.Interface;

namespace JetBrains.dotMemoryUnit
{
  [Serializable]
  public abstract class ObjectSetBase
  {
    private readonly Query[] myExpressions;
    private TypeMemoryInfo.ChunkArray myTypes;

    protected ObjectSetBase(Query[] expressions)
    {
      myExpressions = expressions;
    }

    internal Query[] Expressions => myExpressions;

    private TypeMemoryInfo.ChunkArray Types => myTypes ??= DotMemoryUnitProxy.EvaluateObjectSetByType(myExpressions);

    public int ObjectsCount => Types.Sum(x => (int) x.ObjectsCount);

    public long SizeInBytes => Types.Sum(x => x.SizeInBytes);

    public TypeMemoryInfo[] GroupByType() => Types.ToArray();

    public override string ToString() => new MemoryInfo(ObjectsCount, SizeInBytes).ToString();
  }
}
