/*
 * Refreshes the type-load filters for a break event: breakpoints by their source file's full path,
 * catchpoints by exception name; other event kinds change nothing.
 */
using JetBrains.Annotations;
using Mono.Debugging.Client;

namespace Mono.Debugging.Soft.Utils {
  public static class SoftDebuggerTypeLoadManagerUtil {
    public static void UpdateTypeLoadFilter([NotNull] this SoftDebuggerTypeLoadManager manager, [NotNull] BreakEvent breakEvent) {
      switch (breakEvent) {
        case Breakpoint breakpoint:
          manager.UpdateTypeLoadFiltersForSourceFile(breakpoint.FileName.FullPath);
          break;
        case Catchpoint catchpoint:
          manager.UpdateTypeLoadFiltersForTypeName(catchpoint.ExceptionName);
          break;
      }
    }
  }
}
