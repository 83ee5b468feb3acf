/*
 * Declares how clients add, remove, query and switch break events. Each add takes a Lifetime, and
 * breakpoints and catchpoints also take a callback to run before insertion and a handler for
 * status changes.
 */
using System;
using System.Collections.Generic;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace Mono.Debugging.Client
{
    public interface IBreakpointsManager
    {
        void AddBreakpoint(Lifetime lifetime, FileSystemPath fileName, int line, int column, bool isSolutionFile, Action<Breakpoint> beforeInsert, Action<Breakpoint, BreakEventStatus, string> statusChangedHandler);
        /// <summary>
        /// Run-to-cursor breakpoints take no callbacks.
        /// </summary>
        void AddRunToCursorBreakpoint(Lifetime lifetime, FileSystemPath fileName, int line, int column);
        void AddCatchpoint(Lifetime lifetime, string exceptionName, bool includeSubclasses, bool justMyCode, Action<Catchpoint> beforeInsert, Action<Catchpoint, BreakEventStatus, string> statusChangedHandler);
        bool Remove(BreakEvent breakEvent);
        void RemoveBreakEvents<TBreakEvent>() where TBreakEvent : BreakEvent;
        BreakEventStatus GetStatus(BreakEvent breakEvent);
        void Clear();
        void BindBreakEventsForPath(FileSystemPath path);
        void DeactivateBreakEvents();
        bool SourceLocationContainsBreakpoint(SourceLocation location);
        void EnableAllNonInternalBreakpoints();
        void DisableAllNonInternalBreakpoints();
        ICollection<BreakEvent> BreakEvents { get; }
    }
}
