/*
 * Launches mono on a program whose debugger agent connects back to a loopback listener, then hands
 * the resulting VirtualMachine to a background thread that reads event sets until disconnect. Load
 * events feed the app-domain, type-load and breakpoint managers, so break events bind as modules
 * and types appear, and breakpoint and exception events become at most one stop per event set.
 * Stop sets ActiveThread on the event thread and Continue clears it. The exit code from
 * VMDeathEvent is kept in a field for the exit report. Run must come before Continue, and Dispose
 * kills the program and waits for the event thread.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.Util;
using Mono.Debugger.Soft;
using Mono.Debugging.Client;
using Mono.Debugging.Client.Events;
using Mono.Debugging.Client.ManagedSymbols;
using Mono.Debugging.Soft.Breakpoints;
using Mono.Debugging.Soft.MdbSymbols;
using Mono.Debugging.Soft.SoftDebuggerAppDomainsInfo;
using Mono.Debugging.Soft.Utils;

namespace Mono.Debugging.Soft
{
  /// <summary>
  /// Runs a program under Mono's debugger agent on 127.0.0.1 and handles its events on a thread of
  /// its own: modules and types are recorded as they load, break events bound to them, and stops,
  /// thread starts and exits, module loads and the exit raised as events. At a stop the program
  /// stays suspended until Continue.
  /// </summary>
  public class SoftDebuggerSession : IDebuggerSessionInternal, IDebugDataProvider, IDisposable
  {
    /// <summary>
    /// Socket.Poll takes microseconds, so this is multiplied by 1000 there: 30000 ms becomes
    /// 30,000,000 µs, a 30 s wait.
    /// </summary>
    private const int ConnectTimeoutMs = 30000;
    /// <summary>
    /// Bounds both the wait for the process to exit after disconnect and the Join in Dispose.
    /// </summary>
    private const int ExitTimeoutMs = 5000;

    private Process myProcess;
    private Thread myEventThread;
    /// <summary>
    /// Set from VMDeathEvent and used only when the process has not exited within ExitTimeoutMs;
    /// stays null if no death event arrived.
    /// </summary>
    private int? myExitCode;

    public SoftDebuggerSession(DebugSymbolsKind symbolsKind)
    {
      SymbolsKind = symbolsKind;
      AppDomainsManager = new SoftDebuggerAppDomainsManager(this);
      TypeLoadManager = new SoftDebuggerTypeLoadManager();
      BreakpointsManager = new SoftDebuggerBreakpointsManager(this);
    }

    public DebugSymbolsKind SymbolsKind { get; }
    public DebuggerSessionOptions Options { get; } = new DebuggerSessionOptions();
    [NotNull] public SoftDebuggerBreakpointsManager BreakpointsManager { get; }
    IBreakpointsManager IDebuggerSession.BreakpointsManager => BreakpointsManager;
    [NotNull] public SoftDebuggerAppDomainsManager AppDomainsManager { get; }
    [NotNull] public SoftDebuggerTypeLoadManager TypeLoadManager { get; }
    [NotNull] public SoftDebuggerManagedSymbolReaderFactory SymbolReaderFactory { get; } = new SoftDebuggerManagedSymbolReaderFactory();
    public IDebugDataProvider DebugDataProvider => this;
    public VirtualMachine VirtualMachine { get; private set; }

    /// <summary>
    /// The thread of the last stop; null while the program runs.
    /// </summary>
    [CanBeNull] public ThreadMirror ActiveThread { get; private set; }

    /// <summary>
    /// Stops at breakpoints and catchpoints, and the exit.
    /// </summary>
    public event EventHandler<TargetEventArgs> TargetEvent;
    public event EventHandler<ModuleLoadedEventArgs> ModuleLoaded;
    public event EventHandler<ThreadEventArgs> ThreadStarted;
    public event EventHandler<ThreadEventArgs> ThreadExited;
    public event Action<bool, string> DebuggerOutput;

    /// <summary>
    /// Starts mono with the program, waits for its debugger agent to connect and starts handling
    /// its events.
    /// </summary>
    public void Run([NotNull] string exePath)
    {
      using (var listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
      {
        // Port 0 lets the OS choose a free port, which is read back from LocalEndPoint and passed
        // to mono.
        listener.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        listener.Listen(1);
        var startInfo = new ProcessStartInfo("mono") {UseShellExecute = false};
        startInfo.ArgumentList.Add("--debug");
        // With server=n the agent connects out to this listener instead of waiting for a
        // connection.
        startInfo.ArgumentList.Add($"--debugger-agent=transport=dt_socket,server=n,address=127.0.0.1:{((IPEndPoint) listener.LocalEndPoint).Port}");
        startInfo.ArgumentList.Add(exePath);
        myProcess = Process.Start(startInfo);
        // If no connection is pending in time, Dispose kills the started process and skips the
        // Join because the event thread is still null, and then the call throws.
        if (!listener.Poll(ConnectTimeoutMs * 1000, SelectMode.SelectRead))
        {
          Dispose();
          throw new TimeoutException($"{exePath} did not connect to the debugger");
        }
        VirtualMachine = VirtualMachineManager.ListenInternal(listener, null);
      }

      // Type-load events are not enabled here; they come only through the filtered requests that
      // TypeLoadManager.Start creates from filters added so far.
      VirtualMachine.EnableEvents(EventType.AssemblyLoad, EventType.AssemblyUnload, EventType.ThreadStart, EventType.ThreadDeath);
      TypeLoadManager.Start(VirtualMachine);
      // A background thread does not keep the host process alive after the session is dropped.
      myEventThread = new Thread(EventLoop) {IsBackground = true, Name = "Soft debugger events"};
      myEventThread.Start();
    }

    public void Continue()
    {
      // Cleared before resuming, so ActiveThread is null while the program runs.
      ActiveThread = null;
      VirtualMachine.Resume();
    }

    /// <summary>
    /// Loops on GetNextEventSet until disconnect or a transport error, then always reports
    /// TargetExited once.
    /// </summary>
    private void EventLoop()
    {
      try
      {
        while (true)
        {
          var eventSet = VirtualMachine.GetNextEventSet();
          // A disconnect ends the loop before any other event in the same set is handled.
          if (eventSet.Events.Any(x => x.EventType == EventType.VMDisconnect))
            break;

          // Break events that stop the program together make one stop.
          TargetEventArgs stop = null;
          foreach (var e in eventSet.Events)
          {
            try
            {
              // A later stop replaces an earlier one. If a breakpoint and then a catchpoint both
              // stop in one set, only the catchpoint's args are raised.
              stop = HandleEvent(e) ?? stop;
            }
            catch (VMDisconnectedException)
            {
              // A disconnect inside a handler must reach the outer catch to end the loop. Other
              // handler failures are only logged, so the remaining events still run.
              throw;
            }
            catch (Exception ex)
            {
              HandleException(ex);
            }
          }
          // When a stop is raised, the program stays suspended until Continue. Otherwise, a
          // suspending set is resumed here.
          if (stop != null)
            TargetEvent?.Invoke(this, stop);
          // The program waits at its start, though that event set tells of no suspension.
          else if (eventSet.SuspendPolicy != SuspendPolicy.None || eventSet.Events.Any(x => x is VMStartEvent))
            ResumeUnlessRunning();
        }
      }
      catch (Exception e) when (e is VMDisconnectedException || e is ObjectDisposedException || e is IOException)
      {
      }

      // A real process exit code is preferred. If the process has not exited in time, the agent's
      // reported code is used, which may be null.
      var exitCode = myProcess.WaitForExit(ExitTimeoutMs) ? myProcess.ExitCode : myExitCode;
      TargetEvent?.Invoke(this, new TargetEventArgs(TargetEventType.TargetExited) {ExitCode = exitCode, Process = GetProcessInfo()});
    }

    /// <summary>
    /// Continue may already have resumed the program.
    /// </summary>
    private void ResumeUnlessRunning()
    {
      try
      {
        // Resume throws VMNotSuspendedException when the program already runs; that case is
        // ignored.
        VirtualMachine.Resume();
      }
      catch (VMNotSuspendedException)
      {
      }
    }

    /// <summary>
    /// The stop when the event stops the program, else null.
    /// </summary>
    private TargetEventArgs HandleEvent(Event e)
    {
      switch (e)
      {
        case VMStartEvent _:
          // Assemblies loaded before load events were enabled are recorded here. OnAssemblyLoaded
          // skips known modules, so a later load event for the same assembly is harmless.
          foreach (var assembly in VirtualMachine.RootDomain.GetAssemblies())
            OnAssemblyLoaded(assembly);
          return null;
        case AssemblyLoadEvent assemblyLoad:
          OnAssemblyLoaded(assemblyLoad.Assembly);
          return null;
        case AssemblyUnloadEvent assemblyUnload:
          var assemblyInfo = AppDomainsManager.TryGetAssemblyInfo(assemblyUnload.Assembly);
          // An unknown assembly yields an empty list, so nothing is unbound, but the remove call
          // still runs.
          foreach (var moduleInfo in assemblyInfo?.GetAllModules() ?? EmptyArray<SoftDebuggerModuleInfo>.Instance)
            BreakpointsManager.UnbindBreakEventsForModule(moduleInfo.Module);
          AppDomainsManager.RemoveAssemblyInfo(assemblyUnload.Assembly);
          return null;
        case TypeLoadEvent typeLoad:
          OnTypeLoaded(typeLoad.Type);
          return null;
        case ThreadStartEvent threadStart:
          ThreadStarted?.Invoke(this, new ThreadEventArgs((int) threadStart.Thread.Id));
          return null;
        case ThreadDeathEvent threadDeath:
          ThreadExited?.Invoke(this, new ThreadEventArgs((int) threadDeath.Thread.Id));
          return null;
        case BreakpointEvent breakpointHit:
          var breakEvent = BreakpointsManager.TryGetBreakEvent(breakpointHit.Request);
          // A hit on a request the manager doesn't know gives no stop.
          if (breakEvent == null)
            return null;
          // A run-to-cursor breakpoint serves one stop.
          if (breakEvent is RunToCursorBreakpoint)
            BreakpointsManager.Remove(breakEvent);
          return Stop(new TargetEventArgs(TargetEventType.TargetHitBreakpoint), breakpointHit.Thread, breakEvent);
        case ExceptionEvent exception:
          // A null break event or one that is not a Catchpoint gives no stop.
          if (!(BreakpointsManager.TryGetBreakEvent(exception.Request) is Catchpoint catchpoint))
            return null;
          var frames = exception.Thread.GetFrameLocations();
          // The top frame counts as the program's code when it has a source file. A throw in code
          // without a source file gives false, which a JustMyCode catchpoint ignores.
          var inMyCode = frames.Length > 0 && frames[0] != null && !string.IsNullOrEmpty(frames[0].SourceFile);
          if (catchpoint.JustMyCode && !inMyCode)
            return null;
          // The frames already fetched are passed on, so Stop does not ask the thread again.
          return Stop(new ExceptionTargetEventArgs(TargetEventType.TargetExceptionThrown, false, inMyCode), exception.Thread, catchpoint, frames);
        case VMDeathEvent death:
          myExitCode = death.ExitCode;
          return null;
      }
      return null;
    }

    private void OnAssemblyLoaded(AssemblyMirror assembly)
    {
      // Keyed on the manifest module, so binding and ModuleLoaded happen once per module, whether
      // it was reported by the start scan or by the load event.
      if (AppDomainsManager.TryGetModuleInfo(assembly.ManifestModule) != null)
        return;
      var moduleInfo = AppDomainsManager.GetOrCreateModuleInfo(assembly.ManifestModule);
      BreakpointsManager.BindBreakEventsForModule(moduleInfo.Module);
      ModuleLoaded?.Invoke(this, new ModuleLoadedEventArgs(assembly.GetName(), assembly.Location, assembly.Domain.FriendlyName));
    }

    /// <summary>
    /// A type passing the type-load filters binds the break events of its source files or its name.
    /// </summary>
    private void OnTypeLoaded(TypeMirror type)
    {
      AppDomainsManager.ProcessType(type);
      // Paths are parsed with the same strategy as breakpoint file names, so Contains compares
      // like with like.
      var sourceFiles = type.GetSourceFiles(true).Select(x => FileSystemPath.TryParse(x, FileSystemPathInternStrategy.LOCAL)).ToArray();
      // Only breakpoints in this type's source files and catchpoints naming exactly this type bind
      // here; other break events never match.
      BreakpointsManager.BindBreakEventsForModule(type.Module,
        x => x is Breakpoint breakpoint ? sourceFiles.Contains(breakpoint.FileName) : x is Catchpoint catchpoint && catchpoint.ExceptionName == type.FullName);
    }

    private TargetEventArgs Stop(TargetEventArgs args, ThreadMirror thread, BreakEvent breakEvent, Location[] frames = null)
    {
      ActiveThread = thread;
      args.IsStopEvent = true;
      args.BreakEvent = breakEvent;
      args.Thread = new ThreadInfo(thread.Id, thread.Name);
      args.Process = GetProcessInfo();
      args.Backtrace = new Backtrace((frames ?? thread.GetFrameLocations())
        .Select(x => x == null ? new SourceLocation(FileSystemPath.Empty, 0, 0)
          : new SourceLocation(FileSystemPath.TryParse(x.SourceFile, FileSystemPathInternStrategy.LOCAL), x.LineNumber, x.ColumnNumber))
        .ToArray());
      return args;
    }

    /// <summary>
    /// The program path is the last argument Run added.
    /// </summary>
    private ProcessInfo GetProcessInfo() => new ProcessInfo(myProcess.Id, myProcess.StartInfo.ArgumentList.Last());

    /// <summary>
    /// The first loaded module whose symbols or loaded types know the document.
    /// </summary>
    public Tuple<IManagedSymbolDocument, Guid> GetDocumentAndMvid(FileSystemPath fileName, bool enableExternalSourceDebug)
    {
      // The first hit in GetAllModules order wins, even if later modules also know the file.
      foreach (var moduleInfo in AppDomainsManager.GetAllModules())
      {
        var document = moduleInfo.GetSymbolDocument(fileName, true);
        if (document != null)
          return Tuple.Create(document, moduleInfo.Mvid);
      }
      return null;
    }

    public void OnDebuggerOutput(bool isStderr, string text)
    {
      DebuggerOutput?.Invoke(isStderr, text);
    }

    public void HandleException(Exception exception)
    {
      DebuggerLoggingService.LogMessage("Soft debugger session: {0}", exception);
    }

    /// <summary>
    /// Kills the program if it still runs and waits for the event thread to end.
    /// </summary>
    public void Dispose()
    {
      try
      {
        // The catch covers the process ending between the HasExited check and Kill.
        if (myProcess != null && !myProcess.HasExited)
          myProcess.Kill();
      }
      catch (InvalidOperationException)
      {
      }
      // Null when Run never started the thread. The Join is bounded, so Dispose returns even if
      // the loop is still blocked.
      myEventThread?.Join(ExitTimeoutMs);
    }
  }
}
