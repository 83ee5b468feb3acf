/*
 * Base of the bindings that tie a break event to one event request of the debuggee. Enabled reads
 * and writes the request's own flag. The request is wrapped in DebuggerBreakEvent, the same
 * wrapper the breakpoints manager builds from a hit request to look up its break event. Subclasses
 * decide equality and module matching.
 */
using JetBrains.Annotations;
using Mono.Debugger.Soft;
using Mono.Debugging.Client.Breakpoints;

namespace Mono.Debugging.Soft.Breakpoints
{
  /// <summary>
  /// A binding held by one event request of the debuggee; enabling it enables the request.
  /// </summary>
  public abstract class SoftDebuggerBindingRequestBase : IBindingBreakEvent<ModuleMirror>
  {
    protected SoftDebuggerBindingRequestBase([NotNull] EventRequest request, [NotNull] SoftDebuggerSession session)
    {
      Request = request;
      Session = session;
      DebuggerBreakEvent = new DebuggerBreakEvent<EventRequest>(request);
    }

    [NotNull] public EventRequest Request { get; }
    [NotNull] public SoftDebuggerSession Session { get; }
    public IDebuggerBreakEvent DebuggerBreakEvent { get; }

    public bool Enabled
    {
      get => Request.Enabled;
      set => Request.Enabled = value;
    }

    public abstract bool Equals(IBindingBreakEvent<ModuleMirror> bindingBreakEvent);

    public abstract bool ModuleEquals(ModuleMirror module);
  }
}
