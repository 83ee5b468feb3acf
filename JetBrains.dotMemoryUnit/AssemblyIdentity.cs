/*
 * Declares a public class with no members and no behaviour.
 */
#region

using System.Runtime.CompilerServices;

#endregion

namespace JetBrains.dotMemoryUnit
{
  public class AssemblyIdentity
  {
  }
}
