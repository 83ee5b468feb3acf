// Replacement for the vendor's lock helpers (namespace JetBrains.Util.Concurrency): using-blocks that take a
// ReaderWriterLockSlim's read or write lock and release it on dispose.
using System;
using System.Threading;

namespace JetBrains.Util.Concurrency
{
  public static class ReaderWriterLockUtil
  {
    public static IDisposable UsingReadLock(this ReaderWriterLockSlim rwLock)
    {
      rwLock.EnterReadLock();
      return new Releaser(rwLock.ExitReadLock);
    }

    public static IDisposable UsingWriteLock(this ReaderWriterLockSlim rwLock)
    {
      rwLock.EnterWriteLock();
      return new Releaser(rwLock.ExitWriteLock);
    }

    private sealed class Releaser : IDisposable
    {
      private Action myExit;

      public Releaser(Action exit)
      {
        myExit = exit;
      }

      public void Dispose()
      {
        // Releases once, however often it is disposed.
        Interlocked.Exchange(ref myExit, null)?.Invoke();
      }
    }
  }
}
