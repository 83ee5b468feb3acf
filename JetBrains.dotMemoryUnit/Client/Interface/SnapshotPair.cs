/*
 * The ids of two snapshots, the older first.
 */
using System;

namespace JetBrains.dotMemoryUnit.Client.Interface
{
  [Serializable]
  public struct SnapshotPair
  {
    public SnapshotPair(int from, int to)
    {
      From = from;
      To = to;
    }

    public int From { get; }

    public int To { get; }
  }
}
