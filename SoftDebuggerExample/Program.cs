/*
 * Queues target events as the session raises them and drains them on the main thread, resuming the
 * debuggee after each stop. The breakpoint and catchpoint are registered before Run so they are in
 * place when the program starts. It returns 0 when the debuggee exits, and 1 when compiling fails
 * or no event arrives within 30 seconds.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using JetBrains.DataFlow;
using JetBrains.Util;
using Mono.Debugging.Client;
using Mono.Debugging.Client.Events;
using Mono.Debugging.Soft;
using Mono.Debugging.Soft.Utils;

// Compiles Debuggee/Hello.cs with mcs -debug, runs it under the soft debugger session with a
// breakpoint and a catchpoint, prints every stop and runs on to the exit.
var source = Path.Combine(AppContext.BaseDirectory, "Debuggee", "Hello.cs");
// Uses a fresh temporary subdirectory, so each run writes its own Hello.exe.
var exe = Path.Combine(Directory.CreateTempSubdirectory("soft-debugger-example").FullName, "Hello.exe");
using (var mcs = Process.Start("mcs", new[] {"-debug", "-out:" + exe, source}))
{
  mcs.WaitForExit();
  if (mcs.ExitCode != 0)
    return 1;
}

// FindIndex is 0-based and returns -1 when nothing matches, so adding 1 gives the 1-based line, or
// 0 if the marker is missing.
var line = Array.FindIndex(File.ReadAllLines(source), x => x.Contains("// breakpoint")) + 1;
var lifetime = new Lifetime();
using var session = new SoftDebuggerSession(DebugSymbolsKind.Mdb);
var events = new BlockingCollection<TargetEventArgs>();
session.TargetEvent += (_, e) => events.Add(e);

var manager = session.BreakpointsManager;
manager.AddBreakpoint(lifetime, FileSystemPath.TryParse(source, FileSystemPathInternStrategy.LOCAL), line, 1, false, null,
  (breakpoint, status, message) => Console.WriteLine($"breakpoint {breakpoint}: {status} ({message})"));
manager.AddCatchpoint(lifetime, "System.InvalidOperationException", true, false, null,
  (catchpoint, status, message) => Console.WriteLine($"catchpoint {catchpoint}: {status} ({message})"));

session.Run(exe);
// TryTake waits up to 30000 ms and returns false if nothing arrives, which ends the loop.
while (events.TryTake(out var e, 30000))
{
  if (e.Type == TargetEventType.TargetExited)
  {
    Console.WriteLine($"exited with code {e.ExitCode}");
    return 0;
  }

  // Frames are innermost first, so index 0 is where the thread stopped.
  var frame = e.Backtrace.Frames[0];
  Console.WriteLine($"stopped: {e.Type} on thread {e.Thread.Id} at {frame.FileName}:{frame.Line}; {e.BreakEvent} is {manager.GetStatus(e.BreakEvent)}");
  if (e.Type == TargetEventType.TargetHitBreakpoint)
    foreach (var method in session.AppDomainsManager.FindMethodsByName("Hello.Program.Greet", new[] {"string"}))
      Console.WriteLine($"found method {method.FullName}");
  // Resumes the debuggee after every non-exit stop, so it can run on to the next event.
  session.Continue();
}
Console.WriteLine("no event from the debuggee in 30 seconds");
return 1;
