/*
 * What the library asks of the memory profiler that hosts the test process: numbered heap snapshots
 * of that process, and the per-type result of a query chain over them.
 */
using System;
using System.Collections.Generic;
using JetBrains.dotMemoryUnit.Client.Interface;

namespace JetBrains.dotMemoryUnit.Client
{
  public interface IMemoryProfilerHost
  {
    int GetSnapshot();

    IEnumerable<(string TypeName, Type Type, MemoryInfo Memory)> EvaluateObjectSet(Query[] expressions);

    IEnumerable<(string TypeName, Type Type, TrafficInfo Traffic)> EvaluateTraffic(Query[] expressions);
  }
}
