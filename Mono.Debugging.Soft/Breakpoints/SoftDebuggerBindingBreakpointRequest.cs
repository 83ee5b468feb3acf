/*
 * Represents a breakpoint request at a given offset inside a method, holding the method and module
 * ids next to the event request and session that the base keeps.
 */
using JetBrains.Annotations;
using Mono.Debugger.Soft;
using Mono.Debugging.Client.Breakpoints;

namespace Mono.Debugging.Soft.Breakpoints
{
  public class SoftDebuggerBindingBreakpointRequest : SoftDebuggerBindingRequestBase
  {
    public int Offset;
    public long MethodId;
    public long ModuleId;

    public SoftDebuggerBindingBreakpointRequest(
        [NotNull] EventRequest request,
        int offset,
        long methodId,
        long moduleId,
        [NotNull] SoftDebuggerSession session)
        : base(request, session)
    {
      Offset = offset;
      MethodId = methodId;
      ModuleId = moduleId;
    }

    /// <summary>
    /// Two requests match only when the argument is also a breakpoint request with the same offset
    /// and method id. A catchpoint or null gives false. The module id takes no part here and is
    /// checked only by ModuleEquals.
    /// </summary>
    public override bool Equals(IBindingBreakEvent<ModuleMirror> bindingBreakEvent)
    {
      var breakpointRequest = bindingBreakEvent as SoftDebuggerBindingBreakpointRequest;
      return breakpointRequest != null && Offset == breakpointRequest.Offset &&
             MethodId == breakpointRequest.MethodId;
    }

    /// <summary>
    /// The module must not be null, because its Id is read directly.
    /// </summary>
    public override bool ModuleEquals(ModuleMirror module) => ModuleId == module.Id;
  }
}
