/*
 * Finds the debug symbol method for a runtime function. It asks the session for its module's
 * symbol reader and looks up the function's method-definition token, returning null when no reader
 * is available.
 */
using JetBrains.Annotations;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.UI.Interop;

namespace Mono.Debugging.Win32
{
  public static class CorSymbolUtil
  {
    [CanBeNull]
    public static unsafe Mono.Debugging.Client.ManagedSymbols.IManagedSymbolMethod GetSymbolMethod(this ICorDebugFunction func, CorDebuggerSession session, bool canGetDebugInfoFromHost)
    {
      ICorDebugModule module = func.GetModule();
      // canGetDebugInfoFromHost is passed through unchanged to the session's reader lookup.
      Mono.Debugging.Client.ManagedSymbols.IManagedSymbolReader managedReaderForModule = session.GetReaderForModule(module, canGetDebugInfoFromHost);
      if (managedReaderForModule == null)
        return null;
      uint mdMethodDef;
      HResultsEx.AssertSucceeded(func.GetToken(&mdMethodDef), "func.GetToken(&mdMethodDef)");
      return managedReaderForModule.GetMethod(mdMethodDef);
    }
  }
}
