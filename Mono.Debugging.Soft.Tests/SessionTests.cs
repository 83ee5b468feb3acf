/*
 * Runs the compiled Target program under a SoftDebuggerSession and checks breakpoints,
 * run-to-cursor, catchpoints, symbol lookup and thread state. Each test calls Start to make a
 * fresh session whose target events go into a blocking queue. It then adds break events on the
 * line of a marker comment, runs the program, and reads the events in order with Next, which fails
 * after a timeout. The target is compiled once per fixture into a temporary folder that is deleted
 * at the end, and each test's session is disposed after the test. Most tests end by continuing and
 * checking exit code 7.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using JetBrains.DataFlow;
using JetBrains.Util;
using Mono.Debugging.Client;
using Mono.Debugging.Client.Events;
using Mono.Debugging.Soft.Breakpoints;
using Mono.Debugging.Soft.Utils;
using NUnit.Framework;

namespace Mono.Debugging.Soft.Tests
{
  /// <summary>
  /// Runs SessionTarget/Target.cs, compiled with mcs -debug, under the soft debugger session.
  /// Lines are found by their "// @name" markers.
  /// </summary>
  [TestFixture]
  public class SessionTests
  {
    /// <summary>
    /// How long Next waits for any one debuggee event, in milliseconds, before failing the test.
    /// </summary>
    private const int TimeoutMs = 20000;
    /// <summary>
    /// Line reads this file to find markers, breakpoints are set on its URL, and the checksum test
    /// hashes it.
    /// </summary>
    private static readonly string ourSource = Path.Combine(AppContext.BaseDirectory, "SessionTarget", "Target.cs");
    private static readonly FileSystemPath ourUrl = FileSystemPath.TryParse(ourSource, FileSystemPathInternStrategy.LOCAL);
    private string myDir;
    private string myExe;
    private SoftDebuggerSession mySession;
    /// <summary>
    /// Filled by the session's TargetEvent handler; tests take events from it in arrival order with
    /// Next.
    /// </summary>
    private BlockingCollection<TargetEventArgs> myEvents;
    /// <summary>
    /// Set by the message callback of every breakpoint added through AddBreakpoint, so it holds the
    /// latest status text of any of them.
    /// </summary>
    private string myLastMessage;
    private ConcurrentBag<string> myModules;

    [OneTimeSetUp]
    public void CompileTargetWithMcs()
    {
      // DeleteTarget later removes this folder with everything built into it.
      myDir = Directory.CreateTempSubdirectory().FullName;
      myExe = Path.Combine(myDir, "Target.exe");
      Mcs.CompileWithMdb(ourSource, myExe);
    }

    [OneTimeTearDown]
    public void DeleteTarget() => Directory.Delete(myDir, true);

    [TearDown]
    public void KillTarget() => mySession?.Dispose();

    /// <summary>
    /// Hooks the event and module handlers before anything runs, so the first module loads and
    /// stops are queued too.
    /// </summary>
    private SoftDebuggerBreakpointsManager Start(DebugSymbolsKind symbolsKind = DebugSymbolsKind.Mdb)
    {
      mySession = new SoftDebuggerSession(symbolsKind);
      myEvents = new BlockingCollection<TargetEventArgs>();
      mySession.TargetEvent += (_, e) => myEvents.Add(e);
      myModules = new ConcurrentBag<string>();
      mySession.ModuleLoaded += (_, e) => myModules.Add(e.AssemblyName.Name);
      return mySession.BreakpointsManager;
    }

    private static int Line(string marker) => Array.FindIndex(File.ReadAllLines(ourSource), x => x.Contains("// " + marker)) + 1;

    private Breakpoint AddBreakpoint(string marker, Lifetime lifetime = null)
    {
      Breakpoint breakpoint = null;
      // Sets the breakpoint at the marker's line, column 1. The result is null unless the created
      // callback ran before AddBreakpoint returned.
      mySession.BreakpointsManager.AddBreakpoint(lifetime, ourUrl, Line(marker), 1, false, x => breakpoint = x, (_, _, message) => myLastMessage = message);
      return breakpoint;
    }

    private TargetEventArgs Next()
    {
      // TryTake waits up to TimeoutMs; if it returns false the assertion fails with this message,
      // so a silent debuggee does not hang the test.
      Assert.That(myEvents.TryTake(out var e, TimeoutMs), "no event from the debuggee");
      return e;
    }

    private TargetEventArgs AssertStop(string marker, BreakEvent breakEvent)
    {
      var e = Next();
      // Compares the hit break event, the top frame's line and its file in one tuple; with no
      // backtrace both frame values are null and the check fails.
      Assert.That((e.BreakEvent, e.Backtrace?.Frames[0].Line, e.Backtrace?.Frames[0].FileName), Is.EqualTo((breakEvent, Line(marker), ourUrl)));
      return e;
    }

    private void ContinueToExit()
    {
      mySession.Continue();
      AssertExit();
    }

    private void AssertExit()
    {
      var e = Next();
      // 7 is the value Target's Main returns.
      Assert.That((e.Type, e.ExitCode), Is.EqualTo((TargetEventType.TargetExited, 7)));
    }

    [Test]
    public void BreakpointAddedBeforeStartBindsWhenItsModuleLoadsAndStops()
    {
      var manager = Start();
      var twice = AddBreakpoint("@twice");
      // Before Run no module is loaded, so the breakpoint has nothing to bind to.
      Assert.That(manager.GetStatus(twice), Is.EqualTo(BreakEventStatus.NotBound));
      mySession.Run(myExe);

      var e = AssertStop("@twice", twice);
      Assert.That((e.Type, e.IsStopEvent, e.Thread.Id), Is.EqualTo((TargetEventType.TargetHitBreakpoint, true, mySession.ActiveThread.Id)));
      Assert.That(manager.GetStatus(twice), Is.EqualTo(BreakEventStatus.Bound));
      Assert.That(myModules, Does.Contain("Target").And.Contain("mscorlib"));
      // The type-load source-file filter holds exactly the breakpoint's one file.
      Assert.That(mySession.TypeLoadManager.SourceFileRequest.SourceFileFilter, Is.EqualTo(new[] {ourSource}));
      Assert.That(manager.Remove(twice), Is.True);
      ContinueToExit();
    }

    [Test]
    public void UnboundBreakpointKeepsItsReasonWhenEnabledAgainAndInvalidOnesAreRefused()
    {
      var manager = Start();
      Assert.Throws<ArgumentOutOfRangeException>(() => manager.AddBreakpoint(null, ourUrl, 0, 1, false, null, null));
      var twice = AddBreakpoint("@twice");
      twice.Disable();
      Assert.That(myLastMessage, Is.EqualTo("Disabled"));
      twice.Enable();
      // Re-enabling brings back the not-bound reason instead of keeping the "Disabled" message.
      Assert.That((manager.GetStatus(twice), myLastMessage), Is.EqualTo((BreakEventStatus.NotBound, $"Not found associated module for breakpoint {twice}")));
      Assert.That(manager.Remove(twice), Is.True);
      // A second remove finds nothing, and afterwards the manager rejects the breakpoint as
      // unknown.
      Assert.That(manager.Remove(twice), Is.False);
      Assert.Throws<ArgumentException>(() => manager.GetStatus(twice));
    }

    [Test]
    public void BreakpointOnALineWithoutCodeStaysNotBound()
    {
      var manager = Start();
      var noCode = AddBreakpoint("@nocode");
      mySession.Run(myExe);
      AssertExit();
      // @nocode sits on a comment line after Main, so no method covers it, and the breakpoint
      // stays unbound even after the module has loaded.
      Assert.That((manager.GetStatus(noCode), myLastMessage), Is.EqualTo((BreakEventStatus.NotBound, "Unable to resolve method at position")));
    }

    [Test]
    public void BreakpointAddedWhileRunningBindsAndDisablingAndEnablingTakeEffect()
    {
      var manager = Start();
      var twice = AddBreakpoint("@twice");
      var thrown = AddBreakpoint("@throw");
      thrown.Disable();
      mySession.Run(myExe);
      AssertStop("@twice", twice);

      // The first stop was i = 0; disabling the breakpoint keeps the calls for i = 1 and 2 from
      // stopping, so the next stop is @joined.
      twice.Disable();
      var joined = AddBreakpoint("@joined");
      // Added while the module is loaded, the breakpoint binds at once.
      Assert.That(manager.GetStatus(joined), Is.EqualTo(BreakEventStatus.Bound));
      mySession.Continue();
      AssertStop("@joined", joined);

      // Disabled before Run, the breakpoint binds as soon as it is enabled.
      thrown.Enable();
      Assert.That(manager.GetStatus(thrown), Is.EqualTo(BreakEventStatus.Bound));
      mySession.Continue();
      AssertStop("@throw", thrown);
      ContinueToExit();
    }

    [Test]
    public void TerminatedLifetimeAndClearUnbindBreakpoints()
    {
      var manager = Start();
      var lifetime = new Lifetime();
      var twice = AddBreakpoint("@twice", lifetime);
      var worker = AddBreakpoint("@worker");
      AddBreakpoint("@joined");
      mySession.Run(myExe);
      AssertStop("@twice", twice);

      // Ending the lifetime passed at add time removes the breakpoint from the manager, so the
      // remaining Twice calls do not stop.
      lifetime.Terminate();
      Assert.That(manager.BreakEvents, Does.Not.Contain(twice));
      mySession.Continue();
      AssertStop("@worker", worker);

      // Clear also drops the pending @joined breakpoint, so the program runs on to its exit.
      manager.Clear();
      Assert.That(manager.BreakEvents, Is.Empty);
      ContinueToExit();
    }

    [Test]
    public void RunToCursorBreakpointStopsOnce()
    {
      var manager = Start();
      manager.AddRunToCursorBreakpoint(null, ourUrl, Line("@twice"), 1);
      var runToCursor = manager.BreakEvents.Single();
      mySession.Run(myExe);
      AssertStop("@twice", runToCursor);
      // Once hit, the run-to-cursor event removes itself.
      Assert.That(manager.BreakEvents, Is.Empty);
      ContinueToExit();
    }

    [Test]
    public void BreakpointAndRunToCursorOnOneLineMakeOneStop()
    {
      var manager = Start();
      var joined = AddBreakpoint("@joined");
      manager.AddRunToCursorBreakpoint(null, ourUrl, Line("@joined"), 1);
      mySession.Run(myExe);
      // Only one event is read; if a second stop came, AssertExit in ContinueToExit would fail.
      Assert.That(Next().Backtrace.Frames[0].Line, Is.EqualTo(Line("@joined")));
      // The run-to-cursor event is gone and the ordinary breakpoint remains.
      Assert.That(manager.BreakEvents, Is.EqualTo(new[] {joined}));
      ContinueToExit();
    }

    [Test]
    public void CatchpointStopsOnItsException()
    {
      var manager = Start();
      Catchpoint catchpoint = null;
      manager.AddCatchpoint(null, "System.InvalidOperationException", true, false, x => catchpoint = x, null);
      mySession.Run(myExe);

      var e = (ExceptionTargetEventArgs) AssertStop("@throw", catchpoint);
      Assert.That((e.Type, e.InMyCode, manager.GetStatus(catchpoint)), Is.EqualTo((TargetEventType.TargetExceptionThrown, true, BreakEventStatus.Bound)));
      // The type-name filter holds exactly the catchpoint's exception name.
      Assert.That(mySession.TypeLoadManager.TypeNameRequest.TypeNameFilter, Is.EqualTo(new[] {"System.InvalidOperationException"}));
      ContinueToExit();
    }

    [Test]
    public void WithoutSymbolFilesTheRunningProgramAnswers()
    {
      // Portable symbols: mcs wrote none, so modules have no reader and the debuggee's types are asked.
      Start(DebugSymbolsKind.Portable);
      var twice = AddBreakpoint("@twice");
      mySession.Run(myExe);
      AssertStop("@twice", twice);

      var manager = mySession.AppDomainsManager;
      var document = manager.GetSymbolDocument(ourUrl);
      // The document's checksum equals the MD5 of the source file.
      Assert.That((document.URL, document.Checksum), Is.EqualTo((ourUrl, MD5.HashData(File.ReadAllBytes(ourSource)))));
      var twiceMethod = manager.FindMethodsByName("Target.Program.Twice", new[] {"int"}).Single();
      Assert.That(document.Methods.Select(x => x.Token), Does.Contain((uint) twiceMethod.MetadataToken));
      // A name with a parameter list in it, or the wrong parameter types, finds no method.
      Assert.That(manager.FindMethodsByName("Target.Program.Twice(string)", new[] {"string"}), Is.Empty);
      Assert.That(manager.FindMethodsByName("Twice", new string[0]), Is.Empty);
    }

    [Test]
    public void ThreadThatExitedIsNotAlive()
    {
      Start();
      var worker = AddBreakpoint("@worker");
      var joined = AddBreakpoint("@joined");
      mySession.Run(myExe);
      AssertStop("@worker", worker);
      var thread = mySession.ActiveThread;
      // The worker thread is alive while stopped at its breakpoint; after the Join it is not.
      Assert.That(thread.IsAlive(), Is.True);

      mySession.Continue();
      AssertStop("@joined", joined);
      Assert.That(thread.IsAlive(), Is.False);
    }
  }
}
