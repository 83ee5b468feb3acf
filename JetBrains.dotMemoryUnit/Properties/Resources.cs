/*
 * The library's texts, as a plain resources class.
 */
namespace JetBrains.dotMemoryUnit.Properties
{
  internal static class Resources
  {
    /// <summary>
    /// Filled with a version and then a page name; a test expects the version segment to sit
    /// directly before the page.
    /// </summary>
    internal const string HelpLink_Template = "help/dotMemoryUnit/{0}/{1}.html";

    /// <summary>
    /// {0} receives the check method's name; the no-profiler test looks for this text.
    /// </summary>
    internal const string CheckIsIgnored_Template =
      "{0} is ignored: the test runs without memory profiler support.";

    internal const string RunWithoutSupport_Template =
      "{0} needs memory profiler support, and the test runs without it.";

    internal const string DotMemoryUnitException_DefaultMessage = "A memory check failed.";

    internal const string AssertTraffic_Attribute_EmptyNamespacesArray = "The namespaces array is empty.";

    internal const string AssertTraffic_Attribute_EmptyNamespaceString = "A namespace is null or empty.";

    /// <summary>
    /// {0} is the test method's name.
    /// </summary>
    internal const string AssertTraffic_InvalidAttribute_Template =
      "AssertTraffic on {0} sets no limit or a negative one.";

    /// <summary>
    /// {0} is the MemoryInfo text of the allocated memory, and {1} is the test method's name.
    /// </summary>
    internal const string AssertTraffic_Failed_Template = "Allocated memory ({0}) is over the AssertTraffic limit on {1}.";

    /// <summary>
    /// {0} is the name of the environment variable that selects the profiler host.
    /// </summary>
    internal const string Proxy_HostNotConnected_Template =
      "The memory profiler named in {0} could not be connected.";
  }
}
