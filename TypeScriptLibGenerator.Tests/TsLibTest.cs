/*
 * Runs one NUnit test per XML library description through the inherited DoTest; the two overrides
 * below give the base class the folder of test data and the generator to use.
 */
namespace JetBrains.ReSharper.Build.Tools.test {
  using NUnit.Framework;
  using System;
  using Microsoft.Build.Utilities;
  using TypeScriptLibGenerator;

  [TestFixture]
  public class TsLibTest : LibGeneratorTestBase {
    /// <summary>
    /// Each test names one input file, so adding a new description file needs a new test method
    /// like these.
    /// </summary>
    [Test]
    public void Test001() {
      DoTest("AJAX.xml");
    }

    [Test]
    public void Test002() {
      DoTest("DHTML.xml");
    }

    [Test]
    public void Test003() {
      DoTest("DOMCore.xml");
    }

    [Test]
    public void Test004() {
      DoTest("DOMEvents.xml");
    }

    [Test]
    public void Test005() {
      DoTest("DOMTraversalAndRange.xml");
    }

    [Test]
    public void Test006() {
      DoTest("DOMXPath.xml");
    }

    [Test]
    public void Test007() {
      DoTest("E4X.xml");
    }

    [Test]
    public void Test008() {
      DoTest("EcmaScript.xml");
    }

    [Test]
    public void Test009() {
      DoTest("EcmaScript5.xml");
    }

    [Test]
    public void Test010() {
      DoTest("HTML5.xml");
    }

    [Test]
    public void Test011() {
      DoTest("WebGL.xml");
    }

    protected override String RelativeTestDataPath {
      get {
        return @"\..\Psi.Features\test\data\Tools\tsLibGen";
      }
    }

    /// <summary>
    /// The base class's tmpFile becomes the generator's output file, so that is where
    /// TsLibGenerator writes its declarations.
    /// </summary>
    protected override ILibGenerator CreateGenerator(String inputFile, String tmpFile, TaskLoggingHelper helper) {
      return new TsLibGenerator(inputFile, tmpFile, helper);
    }
  }
}
