/*
 * Represents a catchpoint request tied to one type, keeping that type mirror next to the event
 * request and session that the base holds.
 */
using JetBrains.Annotations;
using Mono.Debugger.Soft;
using Mono.Debugging.Client.Breakpoints;

namespace Mono.Debugging.Soft.Breakpoints
{
  public class SoftDebuggerBindingCatchpointRequest : SoftDebuggerBindingRequestBase
  {
    public SoftDebuggerBindingCatchpointRequest(
        [NotNull] EventRequest request,
        [NotNull] TypeMirror type,
        [NotNull] SoftDebuggerSession session) : base(request, session) =>
        Type = type;

    [NotNull] public TypeMirror Type { get; }

    /// <summary>
    /// Matches only another catchpoint whose type has the same id, so two distinct mirror objects
    /// for one type still count as equal.
    /// </summary>
    public override bool Equals(IBindingBreakEvent<ModuleMirror> bindingBreakEvent)
    {
      return bindingBreakEvent is SoftDebuggerBindingCatchpointRequest catchpointRequest &&
             Type.Id == catchpointRequest.Type.Id;
    }

    /// <summary>
    /// The request belongs to a module when that module's id equals the id of the module declaring
    /// the stored type.
    /// </summary>
    public override bool ModuleEquals(ModuleMirror module) => module.Id == Type.Module.Id;
  }
}
