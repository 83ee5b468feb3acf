using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Util;
using Mono.Debugger.Soft;
using Mono.Debugging.Client.AppDomainsInfo;
using Mono.Debugging.Client.ManagedSymbols;

namespace Mono.Debugging.Soft.SoftDebuggerAppDomainsInfo
{
  /// <summary>
  /// A loaded module with its symbol reader, read on creation as the session's symbols kind says,
  /// and the types of it seen so far, by source file.
  /// </summary>
  public class SoftDebuggerModuleInfo : IModuleInfo<ModuleMirror>
  {
    private readonly object myTypesLock = new object();
    private readonly Dictionary<FileSystemPath, List<TypeMirror>> myTypesBySourceFile = new Dictionary<FileSystemPath, List<TypeMirror>>();
    private readonly HashSet<long> myTypeIds = new HashSet<long>();

    public SoftDebuggerModuleInfo([NotNull] ModuleMirror module, [NotNull] SoftDebuggerSession session)
    {
      Module = module;
      Session = session;
      Mvid = module.ModuleVersionId;
      var path = FileSystemPath.TryParse(module.FullyQualifiedName, FileSystemPathInternStrategy.LOCAL);
      Reader = session.SymbolReaderFactory.CreateManagedSymbolReader(path, session.SymbolsKind);
    }

    public ModuleMirror Module { get; }
    [NotNull] public SoftDebuggerSession Session { get; }
    public Guid Mvid { get; }
    public IManagedSymbolReader Reader { get; }

    public void ProcessType([NotNull] TypeMirror type)
    {
      lock (myTypesLock)
      {
        if (!myTypeIds.Add(type.Id))
          return;
        foreach (var sourceFile in type.GetSourceFiles(true))
        {
          var path = FileSystemPath.TryParse(sourceFile, FileSystemPathInternStrategy.LOCAL);
          if (!myTypesBySourceFile.TryGetValue(path, out var types))
            myTypesBySourceFile[path] = types = new List<TypeMirror>();
          types.Add(type);
        }
      }
    }

    /// <summary>
    /// The types seen with code in that file; when asked, the debuggee's loaded types of the file
    /// are taken in first.
    /// </summary>
    [NotNull]
    public TypeMirror[] GetTypes([NotNull] FileSystemPath url, bool shouldUpdateTypes)
    {
      if (shouldUpdateTypes)
      {
        foreach (var type in Session.VirtualMachine.GetTypesForSourceFile(url.FullPath, false).Where(x => x.Module.Id == Module.Id))
          ProcessType(type);
      }

      lock (myTypesLock)
        return myTypesBySourceFile.TryGetValue(url, out var types) ? types.ToArray() : EmptyArray<TypeMirror>.Instance;
    }
  }
}
