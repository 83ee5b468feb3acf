/*
 * Tracks the session's app domains as infos created on first request and answers the generic
 * breakpoint code's questions about domains, modules and symbol documents. Module and document
 * lookups go through the GetAllModules, TryGetModuleInfo and GetSymbolDocument helpers of the
 * utilities namespace.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Util;
using Mono.Debugger.Soft;
using Mono.Debugging.Client.AppDomainsInfo;
using Mono.Debugging.Client.ManagedSymbols;
using Mono.Debugging.Soft.Utils;

namespace Mono.Debugging.Soft.SoftDebuggerAppDomainsInfo
{
  /// <summary>
  /// The app domains of a session, with their assemblies and modules.
  /// </summary>
  public class SoftDebuggerAppDomainsManager : IAppDomainsManager<AppDomainMirror, AssemblyMirror, ModuleMirror>
  {
    private readonly SoftDebuggerMirrorInfos<AppDomainMirror, SoftDebuggerAppDomainInfo> myAppDomains;

    public SoftDebuggerAppDomainsManager([NotNull] SoftDebuggerSession session)
    {
      Session = session;
      myAppDomains = new SoftDebuggerMirrorInfos<AppDomainMirror, SoftDebuggerAppDomainInfo>(x => new SoftDebuggerAppDomainInfo(x, session));
    }

    [NotNull] public SoftDebuggerSession Session { get; }

    [NotNull]
    public SoftDebuggerAppDomainInfo GetOrCreateAppDomainInfo([NotNull] AppDomainMirror appDomain) => myAppDomains.GetOrCreate(appDomain);

    [CanBeNull]
    public SoftDebuggerAppDomainInfo TryGetAppDomainInfo([NotNull] AppDomainMirror appDomain) => myAppDomains.TryGet(appDomain);

    [NotNull]
    public SoftDebuggerAppDomainInfo[] GetAllAppDomains() => myAppDomains.GetAll();

    ICollection<AppDomainMirror> IAppDomainsManager<AppDomainMirror, AssemblyMirror, ModuleMirror>.GetAllAppDomains()
    {
      // The interface expects mirrors, so the infos are mapped back to their app domains and
      // copied into an array.
      return GetAllAppDomains().Select(x => x.AppDomain).ToArray();
    }

    IModuleInfo<ModuleMirror> IAppDomainsManager<AppDomainMirror, AssemblyMirror, ModuleMirror>.TryGetModuleInfo(ModuleMirror module)
    {
      return SoftDebuggerAppDomainsInfoUtil.TryGetModuleInfo(this, module);
    }

    public IEnumerable<IModuleInfo<ModuleMirror>> GetModulesForMvid(Guid mvid)
    {
      // Returns every known module with that version id; the result may be empty or hold several
      // modules.
      return this.GetAllModules().Where(x => x.Mvid == mvid);
    }

    public IEnumerable<Tuple<IManagedSymbolDocument, IModuleInfo<ModuleMirror>>> GetSymbolDocumentsWithModules(FileSystemPath fileName)
    {
      // Lazy: modules are visited as the caller enumerates, and modules that give no document for
      // the file are skipped.
      foreach (var moduleInfo in this.GetAllModules())
      {
        var document = moduleInfo.GetSymbolDocument(fileName, false);
        if (document != null)
          yield return Tuple.Create(document, (IModuleInfo<ModuleMirror>) moduleInfo);
      }
    }

    public IManagedSymbolDocument GetFirstSymbolDocument(FileSystemPath fileName)
    {
      // Delegates to the GetSymbolDocument helper; in the tests, when no symbol file exists, it
      // returns a document built from the running program.
      return this.GetSymbolDocument(fileName);
    }
  }
}
