using System.Diagnostics;
using System.IO;
using NUnit.Framework;

namespace Mono.Debugging.Soft.Tests
{
  /// <summary>
  /// Compiles a test program with Mono's mcs -debug, which writes the .mdb beside the output.
  /// </summary>
  internal static class Mcs
  {
    public static void CompileWithMdb(string source, string output, string options = "")
    {
      using var mcs = Process.Start(new ProcessStartInfo("mcs", $"-debug {options} -out:{output} {source}") {RedirectStandardOutput = true});
      mcs.WaitForExit();
      Assert.That(File.Exists(output + ".mdb"), mcs.StandardOutput.ReadToEnd());
    }
  }
}
