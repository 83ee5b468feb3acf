namespace JetBrains.ReSharper.Build.Tools.test {
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.IO;
  using System.Linq;
  using System.Reflection;
  using Microsoft.Build.Framework;
  using Microsoft.Build.Utilities;
  using NUnit.Framework;

  /// <summary>
  /// Generates output from a description in the test data folder into a temporary file and compares
  /// it with the expected file beside the description, named after it with ".gold" appended.
  /// </summary>
  public abstract class LibGeneratorTestBase {
    /// <summary>
    /// The test project's folder, recorded when the tests are built.
    /// </summary>
    public static String TestDataRoot {
      get {
        return typeof(LibGeneratorTestBase).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "TestDataRoot").Value;
      }
    }

    /// <summary>
    /// The test data folder relative to TestDataRoot, written with backslashes.
    /// </summary>
    protected abstract String RelativeTestDataPath { get; }

    protected abstract ILibGenerator CreateGenerator(String inputFile, String tmpFile, TaskLoggingHelper helper);

    protected void DoTest(String name) {
      var folder = Path.GetFullPath(TestDataRoot + RelativeTestDataPath.Replace('\\', Path.DirectorySeparatorChar));
      var inputFile = Path.Combine(folder, name);
      var tmpFile = Path.GetTempFileName();
      try {
        var engine = new ErrorCollectingBuildEngine();
        var generated = CreateGenerator(inputFile, tmpFile, new TaskLoggingHelper(engine, "TsLibGen")).Generate();
        Assert.That(engine.Errors, Is.Empty);
        Assert.That(generated, Is.True);
        Assert.That(File.ReadAllText(tmpFile), Is.EqualTo(File.ReadAllText(inputFile + ".gold")));
      } finally {
        File.Delete(tmpFile);
      }
    }

    /// <summary>
    /// The build engine a task logs through, keeping the errors.
    /// </summary>
    public class ErrorCollectingBuildEngine : IBuildEngine {
      public readonly List<String> Errors = new List<String>();
      public void LogErrorEvent(BuildErrorEventArgs e) { Errors.Add(e.Message); }
      public void LogWarningEvent(BuildWarningEventArgs e) { }
      public void LogMessageEvent(BuildMessageEventArgs e) { }
      public void LogCustomEvent(CustomBuildEventArgs e) { }
      public bool BuildProjectFile(String projectFileName, String[] targetNames, IDictionary globalProperties, IDictionary targetOutputs) { return false; }
      public bool ContinueOnError { get { return false; } }
      public int LineNumberOfTaskNode { get { return 0; } }
      public int ColumnNumberOfTaskNode { get { return 0; } }
      public String ProjectFileOfTaskNode { get { return ""; } }
    }
  }
}
