/*
 * Places breakpoints through the CLR debugging API on behalf of the shared breakpoint manager, and
 * maps breakpoint hits back to user breakpoints. Insertion resolves a method token to its IL code,
 * creates a function breakpoint at the sequence point's IL offset and returns it as a
 * CorBindingBreakpoint. Catchpoints get a binding that is not tied to any module. When a
 * breakpoint is hit, ShouldContinueOnBreakpoint finds the user breakpoint and evaluates its
 * condition on the thread that hit it.
 */
using JetBrains.Annotations;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Interop.WinApi;
using Mono.Debugging.Client;
using Mono.Debugging.Client.AppDomainsInfo;
using Mono.Debugging.Client.Breakpoints;
using Mono.Debugging.Client.ManagedSymbols;
using Mono.Debugging.Util;

namespace Mono.Debugging.Win32.Breakpoints
{
  public class CorBreakpointsManager : BreakpointsManager<ICorDebugAppDomain, ICorDebugAssembly, ICorDebugModule>
  {
    private readonly CorDebuggerSession mySession;

    public CorBreakpointsManager(
      [NotNull] IAppDomainsManager<ICorDebugAppDomain, ICorDebugAssembly, ICorDebugModule> appDomainsManager,
      [NotNull] CorDebuggerSession session) :
      base(appDomainsManager, session)
    {
      mySession = session;
    }

    [CanBeNull]
    public Breakpoint GetBreakpoint([NotNull] ICorDebugBreakpoint corBreakpoint)
    {
      // A new wrapper serves as the lookup key; the result is null when nothing is found or when
      // the match is not a Breakpoint.
      var debuggerBreakEvent = new DebuggerBreakEvent<ICorDebugBreakpoint>(corBreakpoint);
      return TryGetBreakEvent(debuggerBreakEvent) as Breakpoint;
    }

    public bool ShouldContinueOnBreakpoint([NotNull] ICorDebugThread thread, [NotNull] ICorDebugBreakpoint corBreakpoint)
    {
      var breakPoint = GetBreakpoint(corBreakpoint);
      // A hit that maps to no known breakpoint, or to one without event info, does not stop
      // execution.
      if (breakPoint == null) return true;

      var eventInfo = GetBreakEventInfo(breakPoint);
      if (eventInfo == null) return true;

      // Condition expressions are evaluated in the context of the thread that hit the breakpoint.
      return BreakEventsUtil.ShouldContinueOnBreakpoint(breakPoint, eventInfo, mySession,
        conditionExpression => mySession.EvaluateExpression(thread, conditionExpression));
    }

    protected override InsertionResult<ICorDebugModule>[] InsertBreakpoint(Breakpoint breakpoint, IManagedSymbolMethod method, IManagedSequencePoint sequencePoint, IModuleInfo<ICorDebugModule> moduleInfo)
    {
      var corModule = moduleInfo.Module;
      var corFunction = corModule.GetFunctionFromToken(method.Token);

      // Each native call's HRESULT goes through HandleBreakpointFailure. When it says not to
      // continue, the method returns a single failed result carrying the explanation instead of a
      // binding.
      var getCodeRes = (HResults) corFunction.GetILCode(out var corCode);
      var (shouldContinue, explanation) = CorDebuggerSession.HandleBreakpointFailure(getCodeRes);
      if (!shouldContinue)
        return new[] {new InsertionResult<ICorDebugModule>($"Could not get the IL Code of a Function to set a Breakpoint. {explanation}")};

      var createBreakpointRes = (HResults) corCode.CreateBreakpoint((uint) sequencePoint.Offset, out var corBreakpoint);
      (shouldContinue, explanation) = CorDebuggerSession.HandleBreakpointFailure(createBreakpointRes);
      if (!shouldContinue)
        return new[] {new InsertionResult<ICorDebugModule>($"Could not create the breakpoint. {explanation}")};

      // A null breakpoint is still possible when the HRESULT was allowed through, so it is
      // reported as a failure.
      if (corBreakpoint == null)
        return new[] {new InsertionResult<ICorDebugModule>("Failed to create ICorDebugFunctionBreakpoint")};

      LogBreakpointInserted(breakpoint, sequencePoint);

      // Token and offset are kept so that Equals and the error logs can identify the location.
      return new[] {new InsertionResult<ICorDebugModule>(new CorBindingBreakpoint(moduleInfo.Module, corBreakpoint, (uint) method.Token, sequencePoint.Offset))};
    }

    protected override InsertionResult<ICorDebugModule>[] InsertCatchpoint(Catchpoint catchpoint)
    {
      var binding = new CorBindingCatchpoint(catchpoint);
      var insertionResult = new InsertionResult<ICorDebugModule>(binding);

      return insertionResult.WrapInArray();
    }

    protected override InsertionResult<ICorDebugModule>[] InsertCatchpoint(Catchpoint catchpoint, IModuleInfo<ICorDebugModule> moduleInfo)
    {
      // The module is ignored; the result is the same binding as the module-independent overload.
      return InsertCatchpoint(catchpoint);
    }
  }
}
