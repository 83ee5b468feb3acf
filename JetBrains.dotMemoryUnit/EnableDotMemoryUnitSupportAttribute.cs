/*
 * A data-free marker attribute that applies only to assemblies.
 */
using System;

namespace JetBrains.dotMemoryUnit {
  [AttributeUsage(AttributeTargets.Assembly)]
  public class EnableDotMemoryUnitSupportAttribute : Attribute { }
}
