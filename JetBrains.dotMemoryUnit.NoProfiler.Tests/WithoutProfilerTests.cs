/*
 * Tests meant to run with no memory profiler connected. A check is skipped with a notice on the
 * console, or it throws when a DotMemoryUnit attribute asks to fail without support. Further tests
 * cover how DotMemoryUnitException builds its message, the help link, and how
 * AssertTrafficAttribute validates its filters and reads them back.
 */
using System;
using System.IO;
using JetBrains.dotMemoryUnit;
using NUnit.Framework;

namespace JetBrains.dotMemoryUnit.NoProfiler.Tests
{
  [TestFixture]
  public class WithoutProfilerTests
  {
    [Test]
    public void CheckIsIgnoredWithNotice()
    {
      // The notice goes to Console.Out, so the console is captured here; the original writer is
      // put back in finally so that a failing check cannot leave later output redirected.
      var output = new StringWriter();
      var console = Console.Out;
      Console.SetOut(output);
      try
      {
        dotMemory.Check();
        // Without support the lambda is not expected to be invoked, so Assert.Fail only fires if
        // the check actually runs.
        dotMemory.Check(memory => Assert.Fail("Checks do not run without a profiler"));
      }
      finally
      {
        Console.SetOut(console);
      }
      Assert.That(output.ToString(), Does.Contain("dotMemory.Check is ignored"));
    }

    [Test]
    [DotMemoryUnit(FailIfRunWithoutSupport = true)]
    public void CheckAssertsWhenTestAsksToFailWithoutSupport()
    {
      // FailIfRunWithoutSupport is set on this method, which AttributeHelper reads before the
      // class or assembly, so the check is expected to throw instead of printing the notice.
      Assert.Throws<DotMemoryUnitException>(() => dotMemory.Check());
    }

    [Test]
    public void ExceptionMessageFollowsInnerChain()
    {
      var exception = new DotMemoryUnitException("outer", new InvalidOperationException("middle", new ArgumentException("inner")));
      // The message is expected to hold the outer text and then each inner exception's message in
      // order; (?s) lets .* span the line breaks between them.
      Assert.That(exception.Message, Does.Match("(?s)^outer.*middle.*inner").And.Not.Contain("Stack trace"));

      var wrapped = new DotMemoryUnitException("dropped", exception);
      // Wrapping a DotMemoryUnitException is expected to reuse its message and add a stack trace,
      // dropping the wrapper's own text.
      Assert.That(wrapped.Message, Does.StartWith(exception.Message).And.Contain("Stack trace").And.Not.Contain("dropped"));
    }

    [Test]
    public void HelpLinkHasVersionAndPage()
    {
      Assert.That(DotMemoryUnitConstants.CreateHelpLink("page"), Does.Contain("/3.0/page"));
      Assert.Throws<ArgumentNullException>(() => DotMemoryUnitConstants.CreateHelpLink(null));
    }

    [Test]
    public void AssertTrafficAttributeReadsBackFilters()
    {
      // A limit is set so that the attribute can be Valid; an empty array or an empty name is
      // rejected by throwing, and Namespaces stays unset.
      var attribute = new AssertTrafficAttribute {AllocatedObjectsCount = 0};
      Assert.Throws<ArgumentException>(() => attribute.Namespaces = new string[0]);
      Assert.Throws<ArgumentException>(() => attribute.Namespaces = new[] {""});
      Assert.That(attribute.Namespaces, Is.Null);

      attribute.Namespaces = new[] {"A.*"};
      // The open generic List<> is accepted, but the test expects TypeNames to hold only the
      // closed type, by full name.
      attribute.Types = new[] {typeof(string), typeof(System.Collections.Generic.List<>)};
      attribute.Interfaces = new[] {typeof(IDisposable)};
      Assert.That(attribute.Valid, Is.True);
      Assert.That(attribute.Namespaces, Is.EqualTo(new[] {"A.*"}));
      Assert.That(attribute.TypeNames, Is.EqualTo(new[] {typeof(string).FullName}));
      Assert.That(attribute.InterfaceNames, Is.EqualTo(new[] {typeof(IDisposable).FullName}));
    }
  }
}
