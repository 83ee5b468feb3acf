/*
 * Writes the library's notices to the test's output (the console, which test runners capture).
 */
using System;

namespace JetBrains.dotMemoryUnit
{
  internal static class DotMemoryUnitTestOutput
  {
    public static void WriteLine(string message)
    {
      Console.Out.WriteLine(message);
    }
  }
}
