/*
 * One step of a memory query as handed to the profiler: a single expression or a union of queries.
 */
using System;

namespace JetBrains.dotMemoryUnit.Client.Interface
{
  [Serializable]
  public abstract class Query
  {
  }
}
