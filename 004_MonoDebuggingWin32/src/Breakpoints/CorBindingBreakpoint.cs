/*
 * Wraps one native function breakpoint placed in a module at a method token and IL offset, so the
 * shared breakpoint manager can enable, disable, compare and match it by module. Enabled forwards
 * to the native breakpoint and turns COM failures into false or a no-op, logging every HRESULT
 * except CORDBG_E_PROCESS_TERMINATED. The debugger break event is created on first request and
 * reused after that.
 */
using System.Runtime.InteropServices;
using JetBrains.Annotations;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Interop.WinApi;
using Mono.Debugging.Client;
using Mono.Debugging.Client.Breakpoints;

namespace Mono.Debugging.Win32.Breakpoints
{
  public class CorBindingBreakpoint : IBindingBreakEvent<ICorDebugModule>
  {
    private const int CORDBG_E_PROCESS_TERMINATED = unchecked((int) 0x80131301);

    private readonly ICorDebugModule myModule;
    private readonly uint myMethodToken;
    private readonly int myOffset;

    public ICorDebugFunctionBreakpoint Breakpoint { get; }

    /// <summary>
    /// The wrapper is built once per binding, so repeated reads return the same object.
    /// </summary>
    IDebuggerBreakEvent IBindingBreakEvent<ICorDebugModule>.DebuggerBreakEvent =>
      myDebuggerBreakEvent ?? (myDebuggerBreakEvent = new DebuggerBreakEvent<ICorDebugBreakpoint>(Breakpoint));

    private IDebuggerBreakEvent myDebuggerBreakEvent;

    public bool Enabled
    {
      get
      {
        try
        {
          return Breakpoint.IsActive();
        }
        catch (COMException e)
        {
          // With this HRESULT the breakpoint reports inactive and nothing is logged; any other COM
          // error is logged and also yields false.
          if (e.HResult == CORDBG_E_PROCESS_TERMINATED) return false;

          DebuggerLoggingService.LogError($"Failed to IsActive breakpoint, {myModule.GetName()}, methodToken {myMethodToken}, offset {myOffset}", e);

          return false;
        }
      }
      set
      {
        try
        {
          Breakpoint.Activate(value);
        }
        catch (COMException e)
        {
          // Setting the state fails silently here; other COM errors are logged and the value is
          // dropped.
          if (e.HResult == CORDBG_E_PROCESS_TERMINATED) return;

          DebuggerLoggingService.LogError($"Failed to Activate breakpoint, {myModule.GetName()}, methodToken {myMethodToken}, offset {myOffset}", e);
        }
      }
    }

    public CorBindingBreakpoint(
      [NotNull] ICorDebugModule module,
      [NotNull] ICorDebugFunctionBreakpoint breakpoint,
      uint methodToken,
      int offset)
    {
      myModule = module;

      Breakpoint = breakpoint;
      myMethodToken = methodToken;
      myOffset = offset;
    }

    public bool Equals(IBindingBreakEvent<ICorDebugModule> bindingBreakEvent)
    {
      // Identity is the location, not the native breakpoint: two bindings with equal offset, token
      // and module reference are equal even if they wrap different native breakpoints.
      return bindingBreakEvent is CorBindingBreakpoint corBinding &&
             corBinding.myOffset == myOffset &&
             corBinding.myMethodToken == myMethodToken &&
             corBinding.myModule == myModule;
    }

    public bool ModuleEquals(ICorDebugModule module) => myModule == module;
  }
}
