/*
 * NUnit fixture that runs the generators end to end. Two tests write a small MSBuild project that
 * loads TsLibGen from the assembly defining it and run it through dotnet msbuild, checking the
 * exit code, the log and the output against the gold file. Two tests construct JsLibGenTaskStub
 * directly with item dictionaries and an error messenger, then check the JavaScript written and
 * the errors reported. SetUp gives each test a fresh temporary folder, and TearDown deletes it
 * with its contents.
 */
namespace JetBrains.ReSharper.Build.Tools.test {
  using System;
  using System.Collections.Generic;
  using System.Diagnostics;
  using System.IO;
  using NUnit.Framework;

  /// <summary>
  /// The generators as their users run them: TsLibGen loaded by MSBuild, JsLibGenTaskStub on a batch.
  /// </summary>
  [TestFixture]
  public class LibGeneratorJobsTests {
    /// <summary>
    /// Goes up one level from TestDataRoot into the shared tsLibGen data folder; GetFullPath
    /// collapses the "..".
    /// </summary>
    private static readonly String DataFolder = Path.GetFullPath(Path.Combine(LibGeneratorTestBase.TestDataRoot, "..", "Psi.Features", "test", "data", "Tools", "tsLibGen"));
    private String myTempFolder;

    [SetUp]
    public void SetUp() {
      myTempFolder = Directory.CreateTempSubdirectory().FullName;
    }

    [TearDown]
    public void TearDown() {
      // The recursive delete removes the generated outputs and convert.proj along with the folder.
      Directory.Delete(myTempFolder, true);
    }

    [Test]
    public void TsLibGenRunByMSBuildWritesDeclarations() {
      var output = Path.Combine(myTempFolder, "out", "AJAX.d.ts");
      var (exitCode, log) = RunMSBuild(Path.Combine(DataFolder, "AJAX.xml"), output);
      Assert.That(exitCode, Is.Zero, log);
      Assert.That(File.ReadAllText(output), Is.EqualTo(File.ReadAllText(Path.Combine(DataFolder, "AJAX.xml.gold"))));
    }

    [Test]
    public void TsLibGenFailsTheBuildOnMissingInput() {
      var (exitCode, log) = RunMSBuild(Path.Combine(myTempFolder, "missing.xml"), Path.Combine(myTempFolder, "missing.d.ts"));
      Assert.That(exitCode, Is.Not.Zero);
      // The expected text contains a typographic closing quote, so the match depends on the log
      // holding that exact character.
      Assert.That(log, Does.Contain("missing.xml” could not be found."));
    }

    [Test]
    public void JsLibGenTaskStubWritesOneStubPerDescription() {
      var items = new[] { Item("AJAX.xml", "AJAX.js"), Item("DOMCore.xml", "DOMCore.js") };
      // Constructing the stub writes the files; any error reported through the messenger fails the
      // test at once through Assert.Fail.
      new JsLibGenTaskStub(items, new List<Dictionary<String, String>>(), Messenger(e => Assert.Fail(e)));
      Assert.That(File.ReadAllText(Path.Combine(myTempFolder, "AJAX.js")), Does.Contain(
        "  XMLHttpRequest.prototype.getResponseHeader = function(header) {\n    return new String();\n  }\n"));
      Assert.That(File.ReadAllText(Path.Combine(myTempFolder, "DOMCore.js")), Does.Contain("  Element.prototype = new Node();\n"));
    }

    [Test]
    public void JsLibGenTaskStubReportsBadInput() {
      var missing = Item("missing.xml", "missing.js");
      // A missing input file escapes the constructor as an AggregateException wrapping an
      // InvalidOperationException, rather than going to the messenger.
      var error = Assert.Throws<AggregateException>(() => new JsLibGenTaskStub(new[] { missing }, null, Messenger(e => { })));
      Assert.That(error.InnerException, Is.InstanceOf<InvalidOperationException>());

      var noLibrary = Path.Combine(myTempFolder, "noLibrary.xml");
      File.WriteAllText(noLibrary, "<Classes />");
      var errors = new List<String>();
      // An input with no Library element is not thrown; it is reported exactly once through the
      // "E" callback.
      new JsLibGenTaskStub(new[] { new Dictionary<String, String> { { "FullPath", noLibrary }, { "OutputFile", noLibrary + ".js" } } }, null, Messenger(errors.Add));
      Assert.That(errors, Is.EqualTo(new[] { "Library element not found." }));
    }

    private Dictionary<String, String> Item(String input, String output) {
      return new Dictionary<String, String> { { "FullPath", Path.Combine(DataFolder, input) }, { "OutputFile", Path.Combine(myTempFolder, output) } };
    }

    /// <summary>
    /// Maps the key "E" to the error callback; these tests supply no other key.
    /// </summary>
    private static IDictionary<String, Action<String>> Messenger(Action<String> onError) {
      return new Dictionary<String, Action<String>> { { "E", onError } };
    }

    private (int, String) RunMSBuild(String inputFile, String outputFile) {
      var project = Path.Combine(myTempFolder, "convert.proj");
      File.WriteAllText(project, $@"<Project>
  <UsingTask TaskName=""JetBrains.ReSharper.Build.Tools.TsLibGen"" AssemblyFile=""{typeof(TsLibGen).Assembly.Location}"" />
  <Target Name=""Build""><TsLibGen InputFile=""{inputFile}"" OutputFile=""{outputFile}"" /></Target>
</Project>");
      // Standard output is read to the end before WaitForExit, so a full pipe cannot block
      // msbuild. -nodeReuse:false keeps no build node running after the build.
      var start = new ProcessStartInfo("dotnet", $"msbuild \"{project}\" -nologo -nodeReuse:false") { RedirectStandardOutput = true, UseShellExecute = false };
      using (var process = Process.Start(start)) {
        var log = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, log);
      }
    }
  }
}
