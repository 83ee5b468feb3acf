/*
 * Lets a test runner mark when a test starts and ends, and whether it failed. Every call does
 * nothing unless the proxy reports itself enabled.
 */
#region

using System.Reflection;
using System.Runtime.CompilerServices;
using JetBrains.dotMemoryUnit.Client;

#endregion

namespace JetBrains.dotMemoryUnit
{
  public static class DotMemoryUnitController
  {
    /// <summary>
    /// NoInlining keeps this method as its own stack frame.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void TestStart(MethodBase testMethod = null)
    {
      if (DotMemoryUnitProxy.IsEnabledSilent)
        DotMemoryUnitProxy.Instance.TestStart(testMethod);
    }

    public static void TestFailed(bool onMemoryAssert = true)
    {
      if (DotMemoryUnitProxy.IsEnabledSilent)
      {
        // The default true records the failure as a memory assertion; false records an ordinary
        // test failure.
        if (onMemoryAssert)
          DotMemoryUnitProxy.Instance.SetTestFailedOnMemoryAssert();
        else
          DotMemoryUnitProxy.Instance.SetTestFailed();
      }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void TestEnd()
    {
      if (DotMemoryUnitProxy.IsEnabledSilent)
        DotMemoryUnitProxy.Instance.TestEnd();
    }
  }
}
