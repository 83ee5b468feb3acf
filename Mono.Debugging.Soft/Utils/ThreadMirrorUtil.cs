/*
 * Reports a debuggee thread as alive unless its state is exactly Stopped or Aborted, or reading
 * the state throws ObjectCollectedException.
 */
using System.Threading;
using JetBrains.Annotations;
using Mono.Debugger.Soft;

namespace Mono.Debugging.Soft.Utils
{
  public static class ThreadMirrorUtil
  {
    public static bool IsAlive([NotNull] this ThreadMirror thread)
    {
      try
      {
        switch (thread.ThreadState)
        {
          case ThreadState.Stopped:
          case ThreadState.Aborted:
            return false;
          default:
            return true;
        }
      }
      catch (ObjectCollectedException)
      {
        return false;
      }
    }
  }
}
