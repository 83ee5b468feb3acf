/*
 * Settings for memory checks, on a test method, its class or its assembly; the nearest one that
 * sets a value wins. FailIfRunWithoutSupport makes a check run without profiler support fail
 * instead of being ignored with a notice.
 */
using System;

namespace JetBrains.dotMemoryUnit
{
  [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Method, Inherited = true)]
  public class DotMemoryUnitAttribute : Attribute
  {
    internal static readonly DotMemoryUnitAttribute Default = new DotMemoryUnitAttribute();

    private bool? myFailIfRunWithoutSupport;

    public bool FailIfRunWithoutSupport
    {
      get { return myFailIfRunWithoutSupport ?? false; }
      set { myFailIfRunWithoutSupport = value; }
    }

    internal bool? GetFailIfRunWithoutSupport() => myFailIfRunWithoutSupport;
  }
}
