/*
 * The memory allocated and the memory collected between two snapshots.
 */
using System;

namespace JetBrains.dotMemoryUnit
{
  [Serializable]
  public struct TrafficInfo
  {
    public TrafficInfo(MemoryInfo allocated, MemoryInfo collected)
    {
      Allocated = allocated;
      Collected = collected;
    }

    public MemoryInfo Allocated { get; }

    public MemoryInfo Collected { get; }

    public override string ToString() => $"Allocated: {Allocated}; Collected: {Collected}";
  }
}
