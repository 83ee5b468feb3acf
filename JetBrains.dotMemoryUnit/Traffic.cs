/*
 * Allocation traffic between two snapshots, described as a chain of query expressions and
 * evaluated by the profiler on the first read, with the result kept.
 */
using System;
using System.Linq;
using JetBrains.dotMemoryUnit.Client;
using JetBrains.dotMemoryUnit.Client.Interface;

namespace JetBrains.dotMemoryUnit
{
  [Serializable]
  public class Traffic
  {
    private readonly Query[] myExpressions;
    private TypeTrafficInfo.ChunkArray myTypes;

    internal Traffic(Query[] expressions)
    {
      myExpressions = expressions;
    }

    internal Query[] Expressions => myExpressions;

    private TypeTrafficInfo.ChunkArray Types => myTypes ??= DotMemoryUnitProxy.EvaluateTrafficByType(myExpressions);

    public MemoryInfo AllocatedMemory =>
      new MemoryInfo(Types.Sum(x => x.AllocatedMemoryInfo.ObjectsCount), Types.Sum(x => x.AllocatedMemoryInfo.SizeInBytes));

    public MemoryInfo CollectedMemory =>
      new MemoryInfo(Types.Sum(x => x.CollectedMemoryInfo.ObjectsCount), Types.Sum(x => x.CollectedMemoryInfo.SizeInBytes));

    public TypeTrafficInfo[] GroupByType() => Types.ToArray();

    public override string ToString() => new TrafficInfo(AllocatedMemory, CollectedMemory).ToString();
  }
}
