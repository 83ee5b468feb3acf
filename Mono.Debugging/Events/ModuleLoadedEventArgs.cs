/*
 * Describes a loaded module by assembly name, optional file location and owning app domain name.
 */
using System;
using System.Reflection;
using JetBrains.Annotations;

namespace Mono.Debugging.Client.Events
{
  public class ModuleLoadedEventArgs : EventArgs
  {
    [NotNull] public AssemblyName AssemblyName { get; }
    [CanBeNull] public string     Location     { get; }
    [NotNull] public string       AppDomainName { get; }

    /// <summary>
    /// The nullability attributes are annotations only; nothing here checks the arguments.
    /// </summary>
    public ModuleLoadedEventArgs([NotNull] AssemblyName assemblyName, [CanBeNull] string location, [NotNull] string appDomainName)
    {
      AssemblyName = assemblyName;
      Location = location;
      AppDomainName = appDomainName;
    }
  }
}
