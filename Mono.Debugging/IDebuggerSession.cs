using System;
using JetBrains.Annotations;
using JetBrains.Util;
using Mono.Debugging.Client.ManagedSymbols;

namespace Mono.Debugging.Client
{
    public interface IDebuggerSession
    {
        [NotNull] DebuggerSessionOptions Options { get; }
        [NotNull] IBreakpointsManager BreakpointsManager { get; }
    }

    /// <summary>
    /// What the breakpoint binding asks of its session.
    /// </summary>
    public interface IDebuggerSessionInternal : IDebuggerSession
    {
        [NotNull] IDebugDataProvider DebugDataProvider { get; }
        void OnDebuggerOutput(bool isStderr, string text);
        void HandleException(Exception exception);
    }

    /// <summary>
    /// Finds a symbol document outside the modules' own symbol readers, with the version id of the
    /// module it belongs to.
    /// </summary>
    public interface IDebugDataProvider
    {
        [CanBeNull]
        Tuple<IManagedSymbolDocument, Guid> GetDocumentAndMvid([NotNull] FileSystemPath fileName, bool enableExternalSourceDebug);
    }

    public class DebuggerSessionOptions
    {
        public bool EnableExternalSourceDebug { get; set; }
    }
}
