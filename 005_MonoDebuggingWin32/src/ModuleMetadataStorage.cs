/*
 * Caches, per debugged module, the metadata assembly read through one shared MetadataLoader and a
 * table of its extension methods, and per app domain the set of namespaces that declare extension
 * methods. Module loads read metadata at once and queue the module; a namespace query drains that
 * queue by building method tables, which fill the domain's namespace set as a side effect. One
 * recursive reader-writer lock guards all the dictionaries: public getters try a read lock first,
 * then take the write lock to create what is missing. Each loaded assembly also feeds the two
 * resolvers the loader uses for references.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Access.ILReader;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Reader.Impl;
using JetBrains.Metadata.Utils;
using JetBrains.Util;
using JetBrains.Util.Concurrency;
using Mono.Debugging.Client;

namespace Mono.Debugging.Win32
{
  public class ModuleMetadataStorage : IModuleMetadataStorage, IDisposable
  {
    /// <summary>
    /// Starts with no folders; GetMetadataAssembly adds the directory of every loaded assembly
    /// whose file exists.
    /// </summary>
    private readonly AssemblyResolverOnFolders assemblyResolverOnFolders;
    private readonly CachedAssembliesResolverByName assembliesResolverByName;
    [NotNull]
    private readonly Dictionary<ICorDebugModule, IMetadataAssemblyInternals> metadata;
    [NotNull]
    private readonly Dictionary<ICorDebugModule, MethodTable> methodTables;
    [NotNull]
    private readonly Dictionary<ICorDebugAppDomain, HashSet<string>> appDomainExMethodNamespaces;
    [NotNull]
    private readonly ReaderWriterLockSlim metadataLock;
    [NotNull]
    private readonly HashSet<ICorDebugModule> unprocessedModules;

    public ModuleMetadataStorage()
    {
      assemblyResolverOnFolders = new AssemblyResolverOnFolders(new FileSystemPath[0]);
      assembliesResolverByName = new CachedAssembliesResolverByName();
      metadata = new Dictionary<ICorDebugModule, IMetadataAssemblyInternals>();
      methodTables = new Dictionary<ICorDebugModule, MethodTable>();
      appDomainExMethodNamespaces = new Dictionary<ICorDebugAppDomain, HashSet<string>>();
      metadataLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
      unprocessedModules = new HashSet<ICorDebugModule>();
      // References of loaded modules are resolved both by assembly name among modules already read
      // and by their folders.
      Loader = new MetadataLoader(
        MetadataProviderFactory.DefaultProvider,
        new CombiningAssemblyResolver(assembliesResolverByName, assemblyResolverOnFolders), false);
    }

    public MetadataLoader Loader { get; private set; }

    public void HandleModuleLoad([NotNull] ICorDebugModule module)
    {
      using (metadataLock.UsingWriteLock())
      {
        // Metadata is read eagerly; the module's method table waits until a namespace query drains
        // the queue.
        GetOrCreateMetadataAssembly(module);
        unprocessedModules.Add(module);
      }
    }

    public void ClearMetadataForModule([NotNull] ICorDebugModule module)
    {
      DebuggerLoggingService.LogMessage($"Clearing metadata for module {module.GetName()}");
      using (metadataLock.UsingWriteLock())
      {
        ClearMetadata(module);
        // Runs before ClearNamespaces, so this module is not among the tables found there and is
        // not queued again.
        ClearMethodTables(module);
        unprocessedModules.Remove(module);
        // This drops the whole namespace set of the module's app domain, not only this module's
        // entries. The other modules in that domain are queued again, so the next query collects
        // their namespaces anew.
        ClearNamespaces(module);
      }
    }

    [CanBeNull]
    public IMetadataAssemblyInternals GetMetadataForModule([NotNull] ICorDebugModule module)
    {
      using (metadataLock.UsingReadLock())
      {
        // Returns a cached null as well, without retrying the read.
        if (metadata.TryGetValue(module, out var assembly)) return assembly;
      }

      using (metadataLock.UsingWriteLock())
      {
        // GetOrCreateMetadataAssembly checks the cache again, since another thread may have filled
        // it between the two locks.
        return GetOrCreateMetadataAssembly(module);
      }
    }

    [CanBeNull]
    public MethodTable GetMethodTableForModule([NotNull] ICorDebugModule module)
    {
      using (metadataLock.UsingReadLock())
      {
        if (methodTables.TryGetValue(module, out var table))
          return table;
      }

      using (metadataLock.UsingWriteLock())
      {
        // Checked again because another thread may have built the table after the read lock was
        // released.
        if (methodTables.TryGetValue(module, out var table))
          return table;

        DebuggerLoggingService.LogMessage(
          $"Extensions table for module {module.GetName()} not found in cache. Trying to build");
        var metadataAssembly = GetOrCreateMetadataAssembly(module);
        // Building also adds this module's extension-method namespaces to its domain's set.
        var newTable = metadataAssembly == null ? null : BuildExtensionsTable(metadataAssembly, module);
        methodTables[module] = newTable;
        return newTable;
      }
    }

    public ISet<string> GetExtensionMethodNamespacesForAppDomain(
      ICorDebugAppDomain appDomain)
    {
      using (metadataLock.UsingReadLock())
      {
        // Fast path when no newly loaded module still needs its extension namespaces collected and
        // the domain already has its set; creating the set needs the write lock.
        if (unprocessedModules.IsEmpty() && appDomainExMethodNamespaces.TryGetValue(appDomain, out var namespaces))
          return namespaces;
      }

      using (metadataLock.UsingWriteLock())
      {
        // Tables already cached are skipped inside the call, so only new modules add namespaces.
        foreach (var module in unprocessedModules)
        {
          GetMethodTableForModule(module);
        }

        // Cleared after the loop, since changing the set while enumerating it would throw.
        unprocessedModules.Clear();
        
        // Gives back the stored set itself, so later drains add to what callers hold; a domain
        // with no extension methods gets an empty set.
        return GetOrCreateExMethodNamespacesForAppDomain(appDomain);
      }
    }
    
    private ISet<string> GetOrCreateExMethodNamespacesForAppDomain(
      ICorDebugAppDomain appDomain)
    {
      if (appDomainExMethodNamespaces.TryGetValue(appDomain, out var hashSet))
        return hashSet;
      hashSet = new HashSet<string>();
      appDomainExMethodNamespaces[appDomain] = hashSet;
      return hashSet;
    }

    private bool IsIgnoredModule([NotNull] ICorDebugModule module)
    {
      var moduleName = module.GetName();
      // Such modules get no metadata, no table and never touch namespace sets.
      return moduleName.Contains("LambdaEvaluation-");
    }

    private void ClearNamespaces([NotNull] ICorDebugModule module)
    {
      // An ignored module never added namespaces, so the domain's set is kept.
      if (IsIgnoredModule(module)) return;
      var assembly = module.GetAssembly();
      var appDomain = assembly.GetAppDomain();
      appDomainExMethodNamespaces.Remove(appDomain);
      // The domain's other modules are queued again with their tables dropped, since a cached table
      // adds no namespaces when it is asked for again.
      foreach (var other in methodTables.Keys.Where(x => x.GetAssembly().GetAppDomain() == appDomain).ToList())
      {
        methodTables.Remove(other);
        unprocessedModules.Add(other);
      }
    }

    private void ClearMethodTables([NotNull] ICorDebugModule module)
    {
      methodTables.Remove(module);
    }

    private void ClearMetadata([NotNull] ICorDebugModule module)
    {
      if (metadata.TryGetValue(module, out var metadataForModule))
      {
        // Unloads the assembly from the loader too, so a reloaded module is read afresh.
        Loader.RemoveAssemblyByMvid(metadataForModule.Mvid);
      }

      metadata.Remove(module);
    }

    [NotNull]
    private MethodTable BuildExtensionsTable(
      [NotNull] IMetadataAssemblyInternals metadataAssembly, [NotNull] ICorDebugModule module)
    {
      var table = new MethodTable();
      foreach (var type in metadataAssembly.GetTypes())
      {
        // Only static classes, which IL marks both sealed and abstract, and non-generic ones, as
        // C# requires for extension methods.
        if (!type.IsSealed || !type.IsAbstract || type.GenericParameters.Length > 0)
          continue;
        
        var methods = type.GetMethods();
        // The domain's set is created here even if this type has no extension methods.
        var namespacesWithExMethods = GetOrCreateExMethodNamespacesForAppDomain(module.GetAssembly().GetAppDomain());
        foreach (var method in methods)
        {
          if (!method.IsExtensionMethod())
            continue;
          table.ExtensionMethods.Add(method.Name, method);
          // Equals the namespace of the current type.
          namespacesWithExMethods.Add(method.DeclaringType.NamespaceName);
        }
      }

      return table;
    }

    [CanBeNull]
    private IMetadataAssemblyInternals GetOrCreateMetadataAssembly([NotNull] ICorDebugModule module)
    {
      if (metadata.TryGetValue(module, out var metadataAssembly))
        return metadataAssembly;

      DebuggerLoggingService.LogMessage(
        $"Metadata for module {module.GetName()} not found in cache. Trying to create");
      
      metadataAssembly = GetMetadataAssembly(module);
      // Null results are stored too, caching the failure.
      metadata[module] = metadataAssembly;

      return metadataAssembly;
    }

    [CanBeNull]
    private IMetadataAssemblyInternals GetMetadataAssembly([NotNull] ICorDebugModule module)
    {
      // Stays null if the failure happens before the name is read, so the log shows "unknown".
      string name = null;
      try
      {
        if (IsIgnoredModule(module))
          return null;

        name = module.GetName();
        // The module name may not be an absolute path; only an absolute one is passed on as the
        // location.
        var possiblePath = FileSystemPath.TryParse(name);
        var metadataAccess = GetMetadataAccess(module, possiblePath);
        if (metadataAccess == null)
          return null;
        var metadataToken = CorMetadataUtil.GetMetadataToken(module);

        var metaDataAssembly = (IMetadataAssemblyInternals) Loader.LoadAssemblyModule(
          possiblePath.IsAbsolute ? possiblePath : null, metadataAccess, metadataToken, _ => true, true);

        // Lets references stored next to this file be found by folder.
        if (metaDataAssembly.Location != null && metaDataAssembly.Location.ExistsFile)
          assemblyResolverOnFolders.AddPath(metaDataAssembly.Location.Directory);

        // Lets other modules resolve this one by name from the same metadata.
        if (metaDataAssembly.AssemblyName != null)
          assembliesResolverByName.AddAssembly(metaDataAssembly.AssemblyName, metadataAccess);

        return metaDataAssembly;
      }
      catch (Exception e)
      {
        DebuggerLoggingService.LogError($"Failed to read metadata of module {name ?? "unknown"}", e);
      }

      return null;
    }

    /// <summary>
    /// Tries the metadata in the debuggee's memory first and falls back to the file on disk.
    /// </summary>
    [CanBeNull]
    private IMetadataAccess GetMetadataAccess(
      [NotNull] ICorDebugModule module, [NotNull] FileSystemPath path)
    {
      try
      {
        return GetMetadataAccessFromMemory(module, path);
      }
      catch (Exception e)
      {
        DebuggerLoggingService.LogMessage(
          $"Failed to read metadata of module {path} from memory via IMetaDataTables2. Falling back to reading from file",
          new object[] {e});
        // May give null, which makes GetMetadataAssembly return null.
        return ILReaderMetadataProvider.Instance.TryGetFromFile(path);
      }
    }

    private static IMetadataAccess GetMetadataAccessFromMemory(
      [NotNull] ICorDebugModule module, [NotNull] FileSystemPath possiblePath)
    {
      // Copies the module's metadata out of the debugged process as bytes.
      var metadataInterface = module.GetMetadataInterface<IMetaDataTables2>();
      var bytes = metadataInterface.GetMetaDataStorage();

      var stream = new MemoryStream(bytes);

      return new ILReaderMetadataAccess(
        stream, possiblePath.IsAbsolute ? possiblePath : null, DateTime.Now);
    }
    
    public void Dispose()
    {
      using (metadataLock.UsingWriteLock())
      {
        // Only the metadata cache is emptied; the other dictionaries are left as they are.
        metadata.Clear();
      }

      Loader?.Dispose();
      metadataLock?.Dispose();
    }
  }
}
