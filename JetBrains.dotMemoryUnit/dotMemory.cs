/*
 * Check takes a snapshot when the proxy is enabled and returns a checkpoint for later comparison.
 * Otherwise it returns MemoryCheckPoint.Invalid and either asserts through the proxy or writes a
 * notice that the check was ignored. Which of the two happens comes from the nearest calling
 * method that has a value from AttributeHelper, or from DotMemoryUnitAttribute.Default. The
 * overload taking an Action runs the caller's assertions on the new Memory. Any exception there is
 * marked as a memory-assert failure and rethrown.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

using JetBrains.dotMemoryUnit.Client;
using JetBrains.dotMemoryUnit.Kernel;
using JetBrains.dotMemoryUnit.Util;

namespace JetBrains.dotMemoryUnit {
  public static class dotMemory {
    /// <summary>
    /// Built by reflection, so it reads "dotMemory.Check".
    /// </summary>
    internal static readonly string CheckMethodName = typeof(dotMemory).Name + "." + typeof(dotMemory).GetMethod("Check", Type.EmptyTypes).Name;

    public static MemoryCheckPoint Check() {
      var ret = MemoryCheckPoint.Invalid;
      if (DotMemoryUnitProxy.IsEnabled)
        ret = new MemoryCheckPoint(dotMemoryApi.GetSnapshot());
      else if (FailIfRunWithoutSupport())
        DotMemoryUnitProxy.AssertWithSupport();
      else
        DotMemoryUnitTestOutput.WriteLine(string.Format(Properties.Resources.CheckIsIgnored_Template, CheckMethodName));

      return ret;
    }

    public static MemoryCheckPoint Check(Action<Memory> check) {
      var ret = MemoryCheckPoint.Invalid;
      if (DotMemoryUnitProxy.IsEnabled) {
        var snapshotId = DotMemoryUnitProxy.GetSnapshot();
        var snapshot = new Memory(snapshotId);
        // The checkpoint is made before the assertions run but is returned only if they do not
        // throw.
        var result = new MemoryCheckPoint(snapshot);
        try {
          check(snapshot);
        }
        catch {
          // The failure is flagged first, and then throw; rethrows the exception with its original
          // stack trace.
          DotMemoryUnitProxy.Instance.SetTestFailedOnMemoryAssert();
          throw;
        }

        ret = result;
      }
      else if (FailIfRunWithoutSupport())
        DotMemoryUnitProxy.AssertWithSupport();
      else
        DotMemoryUnitTestOutput.WriteLine(string.Format(Properties.Resources.CheckIsIgnored_Template, CheckMethodName));

      return ret;
    }

    /// <summary>
    /// NoInlining keeps this method as its own frame. Skip(2) relies on that to drop this method's
    /// frame and Check's and start at Check's caller.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static bool FailIfRunWithoutSupport() {
      bool? failIfRunWithoutSupport = null;
      var stackTrace = new StackTrace();
      var frames = stackTrace.GetFrames();
      if (frames != null) {
        foreach (var frame in frames.Skip(2)) {
          var method = frame.GetMethod();
          // Walks outward one frame at a time. The first method whose value has HasValue stops the
          // search.
          failIfRunWithoutSupport = AttributeHelper.GetValue<bool?>(method,
            attribute => attribute.GetFailIfRunWithoutSupport(),
            value => value.HasValue);
          if (failIfRunWithoutSupport.HasValue)
            break;
        }
      }

      return failIfRunWithoutSupport ?? DotMemoryUnitAttribute.Default.FailIfRunWithoutSupport;
    }
  }
}
