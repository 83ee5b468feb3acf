using JetBrains.Annotations;
using Mono.Debugger.Soft;

namespace Mono.Debugging.Soft.SoftDebuggerAppDomainsInfo
{
  /// <summary>
  /// The modules of one loaded assembly; a removed module's symbol reader is disposed.
  /// </summary>
  public class SoftDebuggerAssemblyInfo
  {
    private readonly SoftDebuggerMirrorInfos<ModuleMirror, SoftDebuggerModuleInfo> myModules;

    public SoftDebuggerAssemblyInfo([NotNull] AssemblyMirror assembly, [NotNull] SoftDebuggerSession session)
    {
      Assembly = assembly;
      myModules = new SoftDebuggerMirrorInfos<ModuleMirror, SoftDebuggerModuleInfo>(x => new SoftDebuggerModuleInfo(x, session));
    }

    [NotNull] public AssemblyMirror Assembly { get; }

    [NotNull]
    public SoftDebuggerModuleInfo GetOrCreateModuleInfo([NotNull] ModuleMirror module) => myModules.GetOrCreate(module);

    [CanBeNull]
    public SoftDebuggerModuleInfo TryGetModuleInfo([NotNull] ModuleMirror module) => myModules.TryGet(module);

    public bool RemoveModuleInfo([NotNull] ModuleMirror module)
    {
      var info = myModules.Remove(module);
      info?.Reader?.Dispose();
      return info != null;
    }

    [NotNull]
    public SoftDebuggerModuleInfo[] GetAllModules() => myModules.GetAll();
  }
}
