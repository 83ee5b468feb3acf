/*
 * An object count and the bytes those objects take on the heap.
 */
using System;

namespace JetBrains.dotMemoryUnit
{
  [Serializable]
  public struct MemoryInfo
  {
    public MemoryInfo(int objectsCount, long sizeInBytes)
    {
      ObjectsCount = objectsCount;
      SizeInBytes = sizeInBytes;
    }

    public int ObjectsCount { get; }

    public long SizeInBytes { get; }

    public override string ToString() => $"ObjectsCount: {ObjectsCount}; SizeInBytes: {SizeInBytes}";
  }
}
