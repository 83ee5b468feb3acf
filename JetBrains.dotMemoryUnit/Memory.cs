/*
 * A snapshot that can be compared with an earlier checkpoint, for object differences or for
 * allocation traffic, with the checkpoint's snapshot passed first.
 */
using System;
using JetBrains.dotMemoryUnit.Kernel;

namespace JetBrains.dotMemoryUnit {
  [Serializable]
  public class Memory : Snapshot {
    internal Memory(int id) : base(id) { }

    public SnapshotDifference GetDifference(MemoryCheckPoint memoryCheckPoint) {
      return dotMemoryApi.GetDifference(memoryCheckPoint.Snapshot, this);
    }

    public Traffic GetTrafficFrom(MemoryCheckPoint memoryCheckPoint) {
      return dotMemoryApi.GetTrafficBetween(memoryCheckPoint.Snapshot, this);
    }
  }
}
