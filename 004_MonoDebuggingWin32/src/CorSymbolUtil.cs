/*
 * Resolves a debugger function to its method in the symbol reader by finding the reader for the
 * function's module and looking up the function's metadata token.
 */
using JetBrains.Annotations;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.UI.Interop;
using Mono.Debugging.Client.ManagedSymbols;

namespace Mono.Debugging.Win32
{
  public static class CorSymbolUtil
  {
    [CanBeNull]
    public static unsafe IManagedSymbolMethod GetSymbolMethod([NotNull] this ICorDebugFunction func, [NotNull] CorDebuggerSession session, bool canGetDebugInfoFromHost)
    {
      ICorDebugModule module = func.GetModule();
      IManagedSymbolReader readerForModule = session.GetReaderForModule(module, canGetDebugInfoFromHost, false);
      // A module with no reader yields null before the token is read.
      if (readerForModule == null)
        return null;
      uint mdMethodDef;
      HResultsEx.AssertSucceeded(func.GetToken(&mdMethodDef), "func.GetToken(&mdMethodDef)");
      return readerForModule.GetMethod(mdMethodDef);
    }
  }
}
