/*
 * Keeps one SoftDebuggerAssemblyInfo per assembly of an app domain in a SoftDebuggerMirrorInfos
 * keyed by the mirror's id, so asking twice for the same assembly gives the same info. New infos
 * are built by the factory given in the constructor, which passes the session on. TryGet returns
 * null for an unseen assembly, and Remove reports whether one was there.
 */
using JetBrains.Annotations;
using Mono.Debugger.Soft;

namespace Mono.Debugging.Soft.SoftDebuggerAppDomainsInfo
{
  /// <summary>
  /// The assemblies loaded into one app domain.
  /// </summary>
  public class SoftDebuggerAppDomainInfo
  {
    private readonly SoftDebuggerMirrorInfos<AssemblyMirror, SoftDebuggerAssemblyInfo> myAssemblies;

    public SoftDebuggerAppDomainInfo([NotNull] AppDomainMirror appDomain, [NotNull] SoftDebuggerSession session)
    {
      AppDomain = appDomain;
      myAssemblies = new SoftDebuggerMirrorInfos<AssemblyMirror, SoftDebuggerAssemblyInfo>(x => new SoftDebuggerAssemblyInfo(x, session));
    }

    [NotNull] public AppDomainMirror AppDomain { get; }

    [NotNull]
    public SoftDebuggerAssemblyInfo GetOrCreateAssemblyInfo([NotNull] AssemblyMirror assembly) => myAssemblies.GetOrCreate(assembly);

    [CanBeNull]
    public SoftDebuggerAssemblyInfo TryGetAssemblyInfo([NotNull] AssemblyMirror assembly) => myAssemblies.TryGet(assembly);

    public bool RemoveAssemblyInfo([NotNull] AssemblyMirror assembly) => myAssemblies.Remove(assembly) != null;

    [NotNull]
    public SoftDebuggerAssemblyInfo[] GetAllAssemblies() => myAssemblies.GetAll();
  }
}
