/*
 * Binding for an exception catchpoint that has no native breakpoint behind it: it keeps only the
 * catchpoint settings, exposes no debugger break event and belongs to no module.
 */
using JetBrains.Annotations;
using JetBrains.Debugger.CorApi.ComInterop;
using Mono.Debugging.Client;
using Mono.Debugging.Client.Breakpoints;

namespace Mono.Debugging.Win32.Breakpoints
{
  public class CorBindingCatchpoint : IBindingBreakEvent<ICorDebugModule>
  {
    private readonly Catchpoint myCatchpoint;

    public IDebuggerBreakEvent DebuggerBreakEvent => null;
    /// <summary>
    /// Plain stored flag; it is not forwarded to any runtime object.
    /// </summary>
    public bool Enabled { get; set; }

    public CorBindingCatchpoint([NotNull] Catchpoint catchpoint)
    {
      myCatchpoint = catchpoint;
    }

    public bool Equals(IBindingBreakEvent<ICorDebugModule> bindingBreakEvent)
    {
      // Two catchpoints with the same subclass flag, JustMyCode flag and exception name count as
      // one binding.
      return bindingBreakEvent is CorBindingCatchpoint corBinding &&
             myCatchpoint.IncludeSubclasses == corBinding.myCatchpoint.IncludeSubclasses &&
             myCatchpoint.JustMyCode == corBinding.myCatchpoint.JustMyCode &&
             myCatchpoint.ExceptionName == corBinding.myCatchpoint.ExceptionName;
    }

    /// <summary>
    /// Always false, so module-based matching never selects a catchpoint binding.
    /// </summary>
    public bool ModuleEquals(ICorDebugModule module) => false;
  }
}
