/*
 * Holds the product's version and names, and builds help links from a resource template.
 */
using System;
using JetBrains.dotMemoryUnit.Properties;

namespace JetBrains.dotMemoryUnit
{
  public static class DotMemoryUnitConstants
  {
    public static readonly Version Version = new Version(3, 0);
    public const string ProductTechnicalName = "dotMemoryUnit";
    public const string ProductPresentableName = "dotMemory Unit";

    public static string CreateHelpLink(string page)
    {
      if (page == null) throw new ArgumentNullException("page");
      // The link uses only major and minor: Version(3, 0).ToString(2) gives "3.0".
      return string.Format(Resources.HelpLink_Template,
        Version.ToString(2),
        page);
    }
  }
}
