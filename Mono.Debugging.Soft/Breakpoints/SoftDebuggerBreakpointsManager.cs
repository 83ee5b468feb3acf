/*
 * Turns the session's break events into debuggee requests. A breakpoint finds its method by token
 * in the module's assembly and asks the virtual machine for a breakpoint request at the sequence
 * point's IL offset. A catchpoint asks for an exception request for its type in one given module,
 * or in every module the app domains manager knows. A failed lookup gives an insertion result with
 * a message instead of a binding. Every added break event also updates the session's type-load
 * filter.
 */
using System.Linq;
using JetBrains.Util;
using Mono.Debugger.Soft;
using Mono.Debugging.Client;
using Mono.Debugging.Client.AppDomainsInfo;
using Mono.Debugging.Client.Breakpoints;
using Mono.Debugging.Client.ManagedSymbols;
using Mono.Debugging.Soft.Utils;

namespace Mono.Debugging.Soft.Breakpoints
{
  /// <summary>
  /// Breakpoints manager of a soft debugger session; it creates the session's breakpoint and
  /// catchpoint requests, and widens the type-load filters for every break event added.
  /// </summary>
  public class SoftDebuggerBreakpointsManager : BreakpointsManager<AppDomainMirror, AssemblyMirror, ModuleMirror>
  {
    private readonly SoftDebuggerSession mySession;

    public SoftDebuggerBreakpointsManager(SoftDebuggerSession session) : base(session.AppDomainsManager, session)
    {
      mySession = session;
      // Subscribed in the constructor, so every break event added later updates the filter; the
      // tests show a breakpoint's file and a catchpoint's type name ending up in the filters.
      BreakEventAdded += breakEvent => session.TypeLoadManager.UpdateTypeLoadFilter(breakEvent);
    }

    /// <summary>
    /// The break event a hit request belongs to; null once it is removed.
    /// </summary>
    public BreakEvent TryGetBreakEvent(EventRequest request) => TryGetBreakEvent(new DebuggerBreakEvent<EventRequest>(request));

    protected override InsertionResult<ModuleMirror>[] InsertBreakpoint(Breakpoint breakpoint, IManagedSymbolMethod method, IManagedSequencePoint sequencePoint,
      IModuleInfo<ModuleMirror> moduleInfo)
    {
      var module = moduleInfo.Module;
      var methodMirror = module.Assembly.GetMethod(method.Token);
      if (methodMirror == null)
        return new InsertionResult<ModuleMirror>($"Method 0x{method.Token:X8} is not found in {module.Name}").WrapInArray();

      var request = mySession.VirtualMachine.CreateBreakpointRequest(methodMirror, sequencePoint.Offset);
      LogBreakpointInserted(breakpoint, sequencePoint);
      var binding = new SoftDebuggerBindingBreakpointRequest(request, sequencePoint.Offset, methodMirror.Id, module.Id, mySession);
      return new InsertionResult<ModuleMirror>(binding).WrapInArray();
    }

    protected override InsertionResult<ModuleMirror>[] InsertCatchpoint(Catchpoint catchpoint)
    {
      // Gives one result per known module: a binding where the type is found and a message where
      // it is not.
      return mySession.AppDomainsManager.GetAllModules().SelectMany(x => InsertCatchpoint(catchpoint, x)).ToArray();
    }

    protected override InsertionResult<ModuleMirror>[] InsertCatchpoint(Catchpoint catchpoint, IModuleInfo<ModuleMirror> moduleInfo)
    {
      var module = moduleInfo.Module;
      var type = module.Assembly.GetType(catchpoint.ExceptionName, false, false);
      if (type == null)
        return new InsertionResult<ModuleMirror>($"Type {catchpoint.ExceptionName} is not found in {module.Name}").WrapInArray();

      var request = mySession.VirtualMachine.CreateExceptionRequest(type, true, true);
      // Whether subclasses match is set on the request after it is created.
      request.IncludeSubclasses = catchpoint.IncludeSubclasses;
      return new InsertionResult<ModuleMirror>(new SoftDebuggerBindingCatchpointRequest(request, type, mySession)).WrapInArray();
    }
  }
}
