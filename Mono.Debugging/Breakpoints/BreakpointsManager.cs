/*
 * Tracks breakpoints, run-to-cursor breakpoints and catchpoints in a map from each event to its
 * BreakEventInfo, plus a reverse map from debugger-level events back to the event they serve, both
 * guarded by one recursive reader-writer lock. Adding an event first registers its info, its
 * status handlers and its lifetime cleanup. If an app domain already exists, the event is inserted
 * at once; otherwise it waits for BindBreakEventsForModule or BindBreakEventsForPath. Insertion
 * resolves a source file to symbol documents, then to a method and sequence points, and hands each
 * point to the abstract InsertBreakpoint or InsertCatchpoint overrides. Their results go through
 * ProcessInsertionResultsForBreakEvent, which records bindings and sets Bound or NotBound; module
 * unload strips bindings, and Remove drops the event together with its reverse-map entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Util;
using JetBrains.Util.Concurrency;
using Mono.Debugging.Client.AppDomainsInfo;
using Mono.Debugging.Client.ManagedSymbols;
using Mono.Debugging.Util;

namespace Mono.Debugging.Client.Breakpoints
{
    /// <summary>
    /// Manages breakpoints, run-to-cursor breakpoints and catchpoints and binds them to loaded modules.
    /// </summary>
    public abstract class BreakpointsManager<TAppDomain, TAssembly, TModule> : IBreakpointsManager
    {
        /// <summary>
        /// Recursion is required because write-locked paths re-enter the lock. AddBreakpoint calls
        /// CreateBreakEventInfo, which takes a read lock and then a write lock, and Clear reads
        /// BreakEvents and calls Remove while already holding the write lock.
        /// </summary>
        private readonly ReaderWriterLockSlim myBreakEventsLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        // Guarded with myBreakEventsLock
        [NotNull]
        private readonly Dictionary<BreakEvent, BreakEventInfo<TModule>> myBreakEvents = new Dictionary<BreakEvent, BreakEventInfo<TModule>>();
        // Guarded with myBreakEventsLock
        [NotNull]
        private readonly Dictionary<IDebuggerBreakEvent, BreakEvent> myDebuggerBreakEvents = new Dictionary<IDebuggerBreakEvent, BreakEvent>();
        /// <summary>
        /// Source of module info, symbol documents and MVID lookups; IsStarted also depends on its
        /// list of app domains.
        /// </summary>
        [NotNull]
        private readonly IAppDomainsManager<TAppDomain, TAssembly, TModule> myAppDomainsManager;
        /// <summary>
        /// Used for output messages, exception reporting, options and the debug data provider that
        /// supplies host-side documents.
        /// </summary>
        [NotNull]
        private readonly IDebuggerSessionInternal mySession;

        protected BreakpointsManager([NotNull] IAppDomainsManager<TAppDomain, TAssembly, TModule> appDomainsManager, [NotNull] IDebuggerSessionInternal session)
        {
            myAppDomainsManager = appDomainsManager;
            mySession = session;
        }

        /// <summary>
        /// Adds a breakpoint
        /// </summary>
        public void AddBreakpoint(Lifetime lifetime, FileSystemPath fileName, int line, int column, bool isSolutionFile, Action<Breakpoint> beforeInsert, Action<Breakpoint, BreakEventStatus, string> statusChangedHandler)
        {
            // Lines and columns are 1-based; a value of 0 or below throws before anything is
            // registered. Run-to-cursor breakpoints do not pass through this check.
            ValidateLineAndColumn(line, column);
            var breakpoint = new Breakpoint(fileName, line, column, isSolutionFile);
            AddBreakpoint(lifetime, breakpoint, beforeInsert, statusChangedHandler);
        }

        /// <summary>
        /// Shared by regular and run-to-cursor breakpoints. Registration and the first insertion
        /// happen under one write lock, so no module bind can run between them.
        /// </summary>
        private void AddBreakpoint([CanBeNull] Lifetime lifetime, [NotNull] Breakpoint breakpoint, [CanBeNull] Action<Breakpoint> beforeInsert, [CanBeNull] Action<Breakpoint, BreakEventStatus, string> statusChangedHandler)
        {
            using (myBreakEventsLock.UsingWriteLock())
            {
                InitializeBreakEvent(lifetime, breakpoint, beforeInsert, statusChangedHandler);

                // Before any app domain exists, the breakpoint keeps its initial NotBound status
                // and is bound later, when modules load.
                if (!IsStarted)
                    return;

                // Insertion failures are written to the session output and reported, not thrown to
                // the caller.
                InsertBreakpointAndProcessResults(breakpoint, () => InsertBreakpoint(breakpoint));
            }
        }

        /// <summary>
        /// Adds a run-to-cursor breakpoint
        /// </summary>
        public void AddRunToCursorBreakpoint(Lifetime lifetime, FileSystemPath fileName, int line, int column)
        {
            // No callbacks are passed, so no status handler is attached; lifetime end still
            // removes the breakpoint through the cleanup that InitializeBreakEvent registers.
            var breakpoint = new RunToCursorBreakpoint(fileName, line, column);
            AddBreakpoint(lifetime, breakpoint, null, null);
        }

        /// <summary>
        /// Adds a catchpoint
        /// </summary>
        public void AddCatchpoint(Lifetime lifetime, string exceptionName, bool includeSubclasses, bool justMyCode, Action<Catchpoint> beforeInsert, Action<Catchpoint, BreakEventStatus, string> statusChangedHandler)
        {
            var catchpoint = new Catchpoint(exceptionName, includeSubclasses, justMyCode);

            using (myBreakEventsLock.UsingWriteLock())
            {
                InitializeBreakEvent(lifetime, catchpoint, beforeInsert, statusChangedHandler);

                if (!IsStarted)
                    return;

                try
                {
                    // The module-less overload is used here because the catchpoint arrives after
                    // start and must cover modules that are already loaded.
                    var insertionResults = InsertCatchpoint(catchpoint);
                    ProcessInsertionResultsForBreakEvent(catchpoint, insertionResults);
                }
                catch (Exception e)
                {
                    // After a failure the catchpoint stays registered with its NotBound status, so
                    // a later module load can still bind it.
                    mySession.OnDebuggerOutput(false, string.Format("Could not set catchpoint for exception '{0} '({1})\n", catchpoint.ExceptionName, e.Message));
                    mySession.HandleException(e);
                }
            }
        }

        /// <summary>
        /// Folds one batch of insertion results into the event's info. New bindings decide the
        /// status, earlier bindings keep it Bound, and otherwise the first message becomes the
        /// NotBound reason. An empty batch after start, with no existing bindings, reaches the
        /// final throw.
        /// </summary>
        protected virtual void ProcessInsertionResultsForBreakEvent([NotNull] BreakEvent breakEvent, [NotNull] InsertionResult<TModule>[] results)
        {
            if (results.IsEmpty() && !IsStarted)
                return;

            var currentBreakEventInfo = GetBreakEventInfo(breakEvent);
            // Throws when the event was never registered or has already been removed.
            if (currentBreakEventInfo == null)
                throw new ArgumentException(string.Format("Not found BreakEventInfo for BreakEvent: {0}", breakEvent));

            // If any result carries a binding, the messages in the same batch are ignored.
            var bindingBreakEvents = results.SelectNotNull(x => x.BindingBreakEvent).ToArray();

            if (!bindingBreakEvents.IsEmpty())
            {
                foreach (var bindingBreakEvent in bindingBreakEvents)
                {
                    // When AddBindingBreakEvent returns false, the binding gets no reverse-map
                    // entry.
                    if (!currentBreakEventInfo.AddBindingBreakEvent(bindingBreakEvent))
                        continue;
                    var debuggerBreakEvent = bindingBreakEvent.DebuggerBreakEvent;

                    // Dictionary.Add throws on a duplicate key, so each debugger event must map to
                    // only one break event.
                    if (debuggerBreakEvent != null)
                        myDebuggerBreakEvents.Add(debuggerBreakEvent, currentBreakEventInfo.BreakEvent);
                }

                // The status reflects every binding held, not only this batch. If module A bound
                // earlier and all of module B's new bindings are rejected, the status stays Bound.
                var anyBinded = !currentBreakEventInfo.BindingBreakEvents.IsEmpty();

                if (anyBinded)
                    currentBreakEventInfo.SetStatus(BreakEventStatus.Bound, null);
                else
                    currentBreakEventInfo.SetStatus(BreakEventStatus.NotBound, string.Format("Could not insert breakpoint {0}", breakEvent));
                return;
            }

            // Without new bindings, an event already bound elsewhere keeps its Bound status. For
            // example, an "Unable to resolve method" result from a second module changes nothing.
            if (!currentBreakEventInfo.BindingBreakEvents.IsEmpty())
                return;

            // For example, a single result "X is not found among the loaded symbol documents"
            // becomes the NotBound reason.
            var message = results.SelectNotNull(x => x.Message).FirstOrDefault();
            if (message != null)
            {
                currentBreakEventInfo.SetStatus(BreakEventStatus.NotBound, message);
                return;
            }

            throw new ArgumentException("Invalid InsertionResult.");
        }

        /// <summary>
        /// Runs beforeInsert before the info exists, so the caller can configure the event before
        /// registration. It then registers the info, sets the initial NotBound status and wires
        /// enable handling and lifetime cleanup.
        /// </summary>
        private void InitializeBreakEvent<T>([CanBeNull] Lifetime lifetime, [NotNull] T breakEvent,
            [CanBeNull] Action<T> beforeInsert, [CanBeNull] Action<T, BreakEventStatus, string> statusChangedHandler)
            where T : BreakEvent
        {
            if (beforeInsert != null)
                beforeInsert(breakEvent);

            var breakEventInfo = CreateBreakEventInfo(lifetime, breakEvent, statusChangedHandler);
            breakEventInfo.SetStatus(BreakEventStatus.NotBound, string.Format("Not found associated module for breakpoint {0}", breakEvent));

            // Both handlers fire on every enable change. Disabling sets NotBound "Disabled"; enabling
            // gives back Bound when the event holds bindings, else NotBound with its earlier reason.
            Action<bool> setForAllBindingBreakEvents = enabled => breakEventInfo.SetForAllBindingBreakEvents(enabled);
            // Captured by the closure per event and null until the first disable. Enabling without
            // a prior disable, and with no bindings, therefore sets NotBound with a null message.
            string reasonBeforeDisabled = null;
            Action<bool> setDisabledStatus = enabled =>
            {
                if (!enabled)
                {
                    reasonBeforeDisabled = breakEventInfo.StatusMessage;
                    breakEventInfo.SetStatus(BreakEventStatus.NotBound, "Disabled");
                }
                else if (breakEventInfo.BindingBreakEvents.IsEmpty())
                    breakEventInfo.SetStatus(BreakEventStatus.NotBound, reasonBeforeDisabled);
                else
                    breakEventInfo.SetStatus(BreakEventStatus.Bound, null);
            };
            // Delegates fire in subscription order, so bindings are switched before the status is
            // recomputed.
            breakEvent.EnableStatusChanged += setForAllBindingBreakEvents;
            breakEvent.EnableStatusChanged += setDisabledStatus;
            // Removing setDisabledStatus before Remove, and setForAllBindingBreakEvents after it,
            // lets the Enabled = false inside Remove still switch off the bindings without setting
            // the "Disabled" status.
            lifetime?.AddAction(() =>
            {
                breakEvent.EnableStatusChanged -= setDisabledStatus;
                Remove(breakEvent);
                breakEvent.EnableStatusChanged -= setForAllBindingBreakEvents;
            });
        }

        /// <summary>
        /// Removes the specified breakpoint.
        /// </summary>
        public virtual bool Remove(BreakEvent breakEvent)
        {
            using (myBreakEventsLock.UsingWriteLock())
            {
                try
                {
                    // Disabling first switches off the bindings through the enable handlers while
                    // the info is still registered.
                    breakEvent.Enabled = false;
                    var breakEventInfo = GetBreakEventInfo(breakEvent);

                    // The info is null for an unregistered event; then only the dictionary removal
                    // runs, and it returns false.
                    var debuggerBreakEvents = breakEventInfo?.BindingBreakEvents.SelectNotNull(x => x.DebuggerBreakEvent);
                    if (debuggerBreakEvents != null)
                    {
                        foreach (var debuggerBreakEvent in debuggerBreakEvents)
                            myDebuggerBreakEvents.Remove(debuggerBreakEvent);
                    }

                    // Returns false when the event was not registered, so a second Remove, such as
                    // one from a second lifetime action, is harmless.
                    return myBreakEvents.Remove(breakEvent);
                }
                catch (Exception e)
                {
                    // On failure false is returned, and the event may still remain in
                    // myBreakEvents.
                    mySession.HandleException(e);
                    mySession.OnDebuggerOutput(false, e.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// Remove all BreakEvent of dedicated type
        /// </summary>
        public virtual void RemoveBreakEvents<TBreakEvent>() where TBreakEvent : BreakEvent
        {
            // BreakEvents returns an array copy, so removing entries during this loop does not
            // disturb the enumeration. Each Remove takes the write lock on its own.
            var breakEventsToRemove = BreakEvents.Where(x => x is TBreakEvent);
            foreach (var breakEvent in breakEventsToRemove)
                Remove(breakEvent);
        }

        /// <summary>
        /// Gets the status of the BreakEvent
        /// </summary>
        public BreakEventStatus GetStatus(BreakEvent breakEvent)
        {
            // Unlike GetBreakEventInfo, which returns null, an unknown event throws here.
            using (myBreakEventsLock.UsingReadLock())
            {
                BreakEventInfo<TModule> breakEventInfo;
                if (myBreakEvents.TryGetValue(breakEvent, out breakEventInfo))
                    return breakEventInfo.Status;

                throw new ArgumentException(string.Format("Unknow breakEvent {0}", breakEvent));
            }
        }

        /// <summary>
        /// Clears all BreakEvent
        /// </summary>
        public void Clear()
        {
            // Holding the write lock across the whole clear keeps other threads from adding events
            // midway. The nested read and write locks rely on the recursion policy.
            using (myBreakEventsLock.UsingWriteLock())
                RemoveBreakEvents<BreakEvent>();
        }

        /// <summary>
        /// Binds all BreakEvents to dedicated module because this module was just loaded
        /// </summary>
        public void BindBreakEventsForModule(TModule module)
        {
            // JetFunc<BreakEvent>.True accepts every registered event.
            BindBreakEventsForModule(module, JetFunc<BreakEvent>.True);
        }

        /// <summary>
        /// Binds BreakEvents with dedicated predicate to dedicated module because this module was just loaded
        /// </summary>
        public void BindBreakEventsForModule(TModule module, Func<BreakEvent, bool> predicate)
        {
            using (myBreakEventsLock.UsingWriteLock())
            {
                // Modules unknown to the app domain manager are ignored.
                var moduleInfo = myAppDomainsManager.TryGetModuleInfo(module);
                if (moduleInfo == null)
                    return;

                // Only Catchpoint and Breakpoint instances are inserted, catchpoints first; other
                // break event types pass through untouched.
                var breakEvents = myBreakEvents.Keys.Where(predicate).ToArray();

                var catchpoints = breakEvents.OfType<Catchpoint>();
                InsertCatchpointsForModule(catchpoints, moduleInfo);

                var breakpoints = breakEvents.OfType<Breakpoint>();
                InsertBreakpointsForModule(breakpoints, moduleInfo);
            }
        }

        /// <summary>
        /// Retries every breakpoint whose path equals this one across all loaded modules, using the
        /// module-less InsertBreakpoint. Unlike AddBreakpoint, it does not check IsStarted.
        /// </summary>
        public void BindBreakEventsForPath(FileSystemPath path)
        {
            using (myBreakEventsLock.UsingWriteLock())
            {
                // The lazy Where over Keys is safe here, because insertion changes only
                // myDebuggerBreakEvents and never myBreakEvents.
                var breakpoints = myBreakEvents.Keys.OfType<Breakpoint>().Where(x => x.FileName == path);

                foreach (var breakpoint in breakpoints)
                    InsertBreakpointAndProcessResults(breakpoint, () => InsertBreakpoint(breakpoint));
            }
        }

        /// <summary>
        /// Unbinds BreakEvents to dedicated module because this module was just unloaded
        /// </summary>
        public void UnbindBreakEventsForModule([NotNull] TModule module)
        {
            using (myBreakEventsLock.UsingWriteLock())
            {
                // Bindings for the unloaded module, and their reverse-map entries, are removed in
                // the same predicate pass.
                foreach (var currentBreakEventInfo in myBreakEvents.Values)
                {
                    currentBreakEventInfo.RemoveAllBindingBreakEventsAt(x =>
                    {
                        var predicate = x.ModuleEquals(module);

                        if (predicate && x.DebuggerBreakEvent != null)
                            myDebuggerBreakEvents.Remove(x.DebuggerBreakEvent);
                        return predicate;
                    });

                    // This also overwrites the reason on events that were never bound, replacing
                    // messages such as "not found among the loaded symbol documents".
                    if (currentBreakEventInfo.BindingBreakEvents.IsEmpty())
                        currentBreakEventInfo.SetStatus(BreakEventStatus.NotBound, "The associated modules were unloaded");
                }
            }
        }

        /// <summary>
        /// Deactivates all breakevents.
        /// </summary>
        public void DeactivateBreakEvents()
        {
            // A read lock is enough because the dictionary is not changed. Setting Enabled runs
            // the enable handlers, so each event also gets the "Disabled" status. A failure is
            // logged and the loop goes on.
            using (myBreakEventsLock.UsingReadLock())
            {
                foreach (var breakEvent in myBreakEvents.Keys)
                {
                    try
                    {
                        breakEvent.Enabled = false;
                    }
                    catch (Exception ex)
                    {
                        DebuggerLoggingService.LogMessage("Exception in DeactivateBreakpoints(): {0}", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Checks whether this Breakpoints Manager has a breakpoint in dedicated source location
        /// </summary>
        public bool SourceLocationContainsBreakpoint(SourceLocation location)
        {
            // Matches file and line only; the column is ignored, and disabled or unbound
            // breakpoints also count.
            return BreakEvents.OfType<Breakpoint>().Any(breakpoint => breakpoint.FileName == location.FileName && breakpoint.Line == location.Line);
        }

        /// <summary>
        /// For a newly loaded module, the module's own symbol reader is tried first. Non-solution
        /// files fall back to the host's document, which is accepted only when its MVID equals the
        /// module's.
        /// </summary>
        private void InsertBreakpointsForModule(IEnumerable<Breakpoint> breakpoints, IModuleInfo<TModule> moduleInfo)
        {
            foreach (var breakpoint in breakpoints)
            {
                var document = GetSymbolDocument(breakpoint.FileName, moduleInfo);
                if (document == null && !breakpoint.IsSolutionFile)
                {
                    var documentAndMvid = mySession.DebugDataProvider.GetDocumentAndMvid(breakpoint.FileName, mySession.Options.EnableExternalSourceDebug);
                    // A host document built for a different module has a different MVID, so this
                    // module is skipped.
                    if (documentAndMvid == null || moduleInfo.Mvid != documentAndMvid.Item2)
                        continue;
                    document = documentAndMvid.Item1;
                }
                // A solution file with no document in this module is skipped silently, and its
                // status is left unchanged.
                if (document != null)
                    InsertBreakpointAndProcessResults(breakpoint, () => InsertBreakpoint(breakpoint, document, moduleInfo));
            }
        }

        /// <summary>
        /// Shared entry point for breakpoint insertion, also open to derived classes. A thrown
        /// exception is logged with file and line and reported, and the status is left unchanged.
        /// </summary>
        protected void InsertBreakpointAndProcessResults([NotNull] Breakpoint breakpoint, [NotNull] Func<InsertionResult<TModule>[]> insertBreakpointFunc)
        {
            try
            {
                var results = insertBreakpointFunc();
                ProcessInsertionResultsForBreakEvent(breakpoint, results);
            }
            catch (Exception e)
            {
                mySession.OnDebuggerOutput(false, string.Format("Could not set breakpoint at location '{0} : {1} ({2})\n", breakpoint.FileName, breakpoint.Line, e.Message));
                mySession.HandleException(e);
            }
        }

        /// <summary>
        /// Each catchpoint is wrapped separately, so one failure does not stop the rest.
        /// </summary>
        private void InsertCatchpointsForModule(IEnumerable<Catchpoint> catchpoints, IModuleInfo<TModule> moduleInfo)
        {
            foreach (var catchpoint in catchpoints)
            {
                try
                {
                    var insertionResults = InsertCatchpoint(catchpoint, moduleInfo);
                    ProcessInsertionResultsForBreakEvent(catchpoint, insertionResults);
                }
                catch (Exception e)
                {
                    mySession.OnDebuggerOutput(false, string.Format("Could not set catchpoint for exception '{0} '({1})\n", catchpoint.ExceptionName, e.Message));
                    mySession.HandleException(e);
                }
            }
        }

        /// <summary>
        /// Searches all loaded modules for the file. Only when none has it, external source
        /// debugging is on and the file is not a solution file does it ask the host. With no
        /// document at all it returns one message-only result, which becomes the NotBound reason.
        /// </summary>
        [NotNull]
        private InsertionResult<TModule>[] InsertBreakpoint([NotNull] Breakpoint breakpoint)
        {
            var result = new List<InsertionResult<TModule>>();

            var documentsWithModules = GetSymbolDocumentsWithModules(breakpoint.FileName).ToList();
            if (documentsWithModules.IsEmpty() && mySession.Options.EnableExternalSourceDebug && !breakpoint.IsSolutionFile)
            {
                var documentsWithModulesFromHost = GetSymbolDocumentsWithModulesFromHost(breakpoint.FileName);
                documentsWithModules.AddRange(documentsWithModulesFromHost);
            }
            if (documentsWithModules.IsEmpty())
            {
                var message = string.Format("{0} is not found among the loaded symbol documents", breakpoint.FileName);
                var insertionResult = new InsertionResult<TModule>(message);

                return insertionResult.WrapInArray();
            }

            foreach (var documentWithModule in documentsWithModules)
            {
                var insertionResults = InsertBreakpoint(breakpoint, documentWithModule.Item1, documentWithModule.Item2);
                result.AddRange(insertionResults);
            }

            return result.ToArray();
        }

        /// <summary>
        /// One source position can resolve to several sequence points. Each is inserted separately,
        /// and all their results are concatenated.
        /// </summary>
        [NotNull]
        private InsertionResult<TModule>[] InsertBreakpoint([NotNull] Breakpoint breakpoint, [NotNull] IManagedSymbolDocument document, [NotNull] IModuleInfo<TModule> moduleInfo)
        {
            var breakpointMethodAndSeqPoints = document.ResolveBestMethodAndSequencePoints(breakpoint.Line, breakpoint.Column);
            if (breakpointMethodAndSeqPoints == null)
            {
                var insertionResult = new InsertionResult<TModule>("Unable to resolve method at position");
                return insertionResult.WrapInArray();
            }

            var method = breakpointMethodAndSeqPoints.Item1;
            var sequencePoints = breakpointMethodAndSeqPoints.Item2;

            LogBreakpointResolved(breakpoint, sequencePoints);

            // SelectMany is lazy; ToArray forces every insertion before this method returns.
            var results = sequencePoints.SelectMany(sequencePoint => InsertBreakpoint(breakpoint, method, sequencePoint, moduleInfo));
            return results.ToArray();
        }

        /// <summary>
        /// Performs the debugger-level insertion for a single sequence point in one module.
        /// </summary>
        [NotNull]
        protected abstract InsertionResult<TModule>[] InsertBreakpoint([NotNull] Breakpoint breakpoint, [NotNull] IManagedSymbolMethod method, [NotNull] IManagedSequencePoint sequencePoint,
            [NotNull] IModuleInfo<TModule> moduleInfo);

        /// <summary>
        /// Used when a catchpoint is added after start, with a scope chosen by the override.
        /// </summary>
        protected abstract InsertionResult<TModule>[] InsertCatchpoint([NotNull] Catchpoint catchpoint);

        /// <summary>
        /// Used when a module loads, to cover that module alone.
        /// </summary>
        protected abstract InsertionResult<TModule>[] InsertCatchpoint([NotNull] Catchpoint catchpoint, [NotNull] IModuleInfo<TModule> moduleInfo);

        [NotNull]
        protected virtual IEnumerable<Tuple<IManagedSymbolDocument, IModuleInfo<TModule>>> GetSymbolDocumentsWithModules([NotNull] FileSystemPath fileName)
        {
            return myAppDomainsManager.GetSymbolDocumentsWithModules(fileName);
        }

        /// <summary>
        /// Returns null when the module has no symbol reader or the reader has no document for the
        /// file.
        /// </summary>
        [CanBeNull]
        protected virtual IManagedSymbolDocument GetSymbolDocument([NotNull] FileSystemPath fileName, IModuleInfo<TModule> moduleInfo)
        {
            return moduleInfo.Reader?.GetDocument(fileName);
        }

        [NotNull]
        private IEnumerable<Tuple<IManagedSymbolDocument, IModuleInfo<TModule>>> GetSymbolDocumentsWithModulesFromHost([NotNull] FileSystemPath fileName)
        {
            // The host supplies one document and its MVID. Every loaded module with that MVID gets
            // a pairing, so two matching modules yield two pairs.
            var documentAndMvid = mySession.DebugDataProvider.GetDocumentAndMvid(fileName, mySession.Options.EnableExternalSourceDebug);
            if (documentAndMvid == null)
                return EmptyArray<Tuple<IManagedSymbolDocument, IModuleInfo<TModule>>>.Instance;

            var modules = myAppDomainsManager.GetModulesForMvid(documentAndMvid.Item2);
            return modules.Select(moduleInfo => Tuple.Create(documentAndMvid.Item1, moduleInfo));
        }

        /// <summary>
        /// Double-checked creation: a read-locked lookup first, then a recheck under the write
        /// lock. If the event is already registered, its existing info is returned and the new
        /// status handler is not attached.
        /// </summary>
        [NotNull]
        private BreakEventInfo<TModule> CreateBreakEventInfo<T>([CanBeNull] Lifetime lifetime, [NotNull] T breakEvent, [CanBeNull] Action<T, BreakEventStatus, string> statusChangedHandler = null)
            where T : BreakEvent
        {
            var breakEventInfo = GetBreakEventInfo(breakEvent);
            if (breakEventInfo != null)
                return breakEventInfo;

            using (myBreakEventsLock.UsingWriteLock())
            {
                if (myBreakEvents.TryGetValue(breakEvent, out breakEventInfo))
                    return breakEventInfo;

                breakEventInfo = new BreakEventInfo<TModule>(mySession, breakEvent);
                if (statusChangedHandler != null)
                {
                    // Converts the untyped status event to the caller's typed handler; events that
                    // are not T are skipped.
                    Action<BreakEvent, BreakEventStatus, string> onStatusChanged = (localBreakEvent, status, message) =>
                    {
                        var typedBreakEvent = localBreakEvent as T;
                        if (typedBreakEvent != null)
                            statusChangedHandler(typedBreakEvent, status, message);
                    };
                    breakEventInfo.StatusChanged += onStatusChanged;
                    var createdBreakEventInfo = breakEventInfo;
                    // Copied to a local so the cleanup unsubscribes from the info created here; it
                    // then removes the event.
                    lifetime?.AddAction(() =>
                    {
                        createdBreakEventInfo.StatusChanged -= onStatusChanged;
                        Remove(breakEvent);
                    });
                }

                // BreakEventAdded is raised while the write lock is still held, so its subscribers
                // run under the lock.
                myBreakEvents[breakEvent] = breakEventInfo;
                BreakEventAdded?.Invoke(breakEvent);

                return breakEventInfo;
            }
        }

        /// <summary>
        /// Returns null for an unknown event instead of throwing.
        /// </summary>
        [CanBeNull]
        public BreakEventInfo<TModule> GetBreakEventInfo([NotNull] BreakEvent breakEvent)
        {
            using (myBreakEventsLock.UsingReadLock())
            {
                BreakEventInfo<TModule> breakEventInfo;
                return myBreakEvents.TryGetValue(breakEvent, out breakEventInfo) ? breakEventInfo : null;
            }
        }

        /// <summary>
        /// Applies to breakpoints chosen by GetNonInternalBreakpoints.
        /// </summary>
        public void EnableAllNonInternalBreakpoints()
        {
            var breakpoints = GetNonInternalBreakpoints();
            foreach (var breakpoint in breakpoints)
                breakpoint.Enable();
        }

        public void DisableAllNonInternalBreakpoints()
        {
            var breakpoints = GetNonInternalBreakpoints();
            foreach (var breakpoint in breakpoints)
                breakpoint.Disable();
        }

        /// <summary>
        /// A lazy iterator that skips solution-file breakpoints and those whose first symbol
        /// document is missing or internal. It reads a BreakEvents snapshot when enumeration
        /// begins.
        /// </summary>
        private IEnumerable<Breakpoint> GetNonInternalBreakpoints()
        {
            var breakpoints = BreakEvents.OfType<Breakpoint>().Where(x => !x.IsSolutionFile);
            foreach (var breakpoint in breakpoints)
            {
                var symbolDocument = myAppDomainsManager.GetFirstSymbolDocument(breakpoint.FileName);
                if (symbolDocument != null && !symbolDocument.IsInternal())
                    yield return breakpoint;
            }
        }

        /// <summary>
        /// Maps a debugger-level event back to its break event. Returns null once its binding has
        /// been removed, for example after module unload or Remove.
        /// </summary>
        [CanBeNull]
        protected BreakEvent TryGetBreakEvent([NotNull] IDebuggerBreakEvent debuggerBreakEvent)
        {
            using (myBreakEventsLock.UsingReadLock())
            {
                BreakEvent breakEvent;
                return myDebuggerBreakEvents.TryGetValue(debuggerBreakEvent, out breakEvent) ? breakEvent : null;
            }
        }

        /// <summary>
        /// Recomputed on each access; started means at least one app domain exists.
        /// </summary>
        protected bool IsStarted => !myAppDomainsManager.GetAllAppDomains().IsEmpty();

        private static void ValidateLineAndColumn(int line, int column)
        {
            if (line < 1)
                throw new ArgumentOutOfRangeException("line");
            if (column < 1)
                throw new ArgumentOutOfRangeException("column");
        }

        /// <summary>
        /// Returns an array copy, so callers may enumerate it while events are added or removed.
        /// </summary>
        public ICollection<BreakEvent> BreakEvents
        {
            get
            {
                using (myBreakEventsLock.UsingReadLock())
                    return myBreakEvents.Keys.ToArray();
            }
        }

        /// <summary>
        /// Raised once per newly created info and never for a repeated registration of the same
        /// event.
        /// </summary>
        protected event Action<BreakEvent> BreakEventAdded;

        /// <summary>
        /// Writes one log entry per resolved sequence point.
        /// </summary>
        protected void LogBreakpointResolved(Breakpoint bp, IEnumerable<IManagedSequencePoint> sp)
        {
            foreach (var sequencePoint in sp)
                DebuggerLoggingService.LogMessage($"Breakpoint {bp} is resolved to Sequence point {sequencePoint}");
        }

        protected void LogBreakpointInserted(Breakpoint bp, IManagedSequencePoint sp)
        {
            DebuggerLoggingService.LogMessage($"Breakpoint {bp} is inserted to Sequence point {sp}");
        }
    }
}
