/*
 * Wraps the snapshot taken by Check; Invalid wraps Snapshot.Invalid for checks where no snapshot
 * was taken.
 */
using JetBrains.dotMemoryUnit.Kernel;

namespace JetBrains.dotMemoryUnit {
  public struct MemoryCheckPoint {
    internal static MemoryCheckPoint Invalid = new MemoryCheckPoint(Snapshot.Invalid);
    internal readonly Snapshot Snapshot;

    internal MemoryCheckPoint(Snapshot snapshot) {
      Snapshot = snapshot;
    }
  }
}
