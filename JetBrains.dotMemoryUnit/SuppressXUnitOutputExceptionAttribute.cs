/*
 * A data-free marker attribute that is allowed once per assembly.
 */
using System;

namespace JetBrains.dotMemoryUnit {
  [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false, Inherited = true)]
  public class SuppressXUnitOutputExceptionAttribute : Attribute { }

}
