/*
 * A read-only sequence of a known count, stored in chunks of fixed size so that a long per-type
 * breakdown needs no single large array.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace JetBrains.dotMemoryUnit.Util
{
  internal class ChunkArray<T> : IEnumerable<T>
  {
    private const int ChunkSize = 4096;
    private readonly T[][] myChunks;

    public ChunkArray(int count, IEnumerable<T> enumerable)
    {
      Count = count;
      myChunks = enumerable.Take(count).Chunk(ChunkSize).ToArray();
    }

    public int Count { get; }

    public IEnumerator<T> GetEnumerator() => myChunks.SelectMany(x => x).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
  }
}
