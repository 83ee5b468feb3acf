/*
 * Extension methods over a three-level cache of app domain, assembly and module records, keyed by
 * debugger mirrors. Each lookup goes up through the parents first: a module is found through its
 * assembly, and an assembly through its domain. GetOrCreate variants create any missing record on
 * the way down. Try variants return null at the first missing level, and Remove variants return
 * false there. The rest scans every cached module for a source file's symbol document and splits a
 * qualified method name to search loaded types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using JetBrains.Annotations;
using JetBrains.Util;
using Mono.Debugger.Soft;
using Mono.Debugging.Client;
using Mono.Debugging.Client.ManagedSymbols;
using Mono.Debugging.Soft.SoftDebuggerAppDomainsInfo;

namespace Mono.Debugging.Soft.Utils
{
  public static class SoftDebuggerAppDomainsInfoUtil
  {
    [NotNull]
    public static SoftDebuggerAssemblyInfo GetOrCreateAssemblyInfo
      ([NotNull] this SoftDebuggerAppDomainsManager manager, [NotNull] AssemblyMirror assembly)
    {
      // The domain record is resolved first, and created if needed, so that the assembly record is
      // created inside the domain that owns it.
      var appdomain = manager.GetOrCreateAppDomainInfo(assembly.Domain);
      return appdomain.GetOrCreateAssemblyInfo(assembly);
    }

    [NotNull]
    public static SoftDebuggerModuleInfo GetOrCreateModuleInfo
      ([NotNull] this SoftDebuggerAppDomainsManager manager, [NotNull] ModuleMirror module)
    {
      // Going through the manager-level GetOrCreateAssemblyInfo creates any missing domain and
      // assembly records before the module record is created.
      var assembly = manager.GetOrCreateAssemblyInfo(module.Assembly);
      return assembly.GetOrCreateModuleInfo(module);
    }

    [NotNull]
    public static SoftDebuggerModuleInfo GetOrCreateModuleInfo
      ([NotNull] this SoftDebuggerAppDomainInfo appDomainInfo, [NotNull] ModuleMirror module)
    {
      var assembly = appDomainInfo.GetOrCreateAssemblyInfo(module.Assembly);
      return assembly.GetOrCreateModuleInfo(module);
    }


    [CanBeNull]
    public static SoftDebuggerAssemblyInfo TryGetAssemblyInfo
      ([NotNull] this SoftDebuggerAppDomainsManager manager, [NotNull] AssemblyMirror assembly)
    {
      var appdomain = manager.TryGetAppDomainInfo(assembly.Domain);
      // An untracked domain yields null here, and no assembly lookup is made.
      return appdomain?.TryGetAssemblyInfo(assembly);
    }

    [CanBeNull]
    public static SoftDebuggerModuleInfo TryGetModuleInfo
      ([NotNull] this SoftDebuggerAppDomainsManager manager, [NotNull] ModuleMirror module)
    {
      var assembly = manager.TryGetAssemblyInfo(module.Assembly);
      return assembly?.TryGetModuleInfo(module);
    }

    [CanBeNull]
    public static SoftDebuggerModuleInfo TryGetModuleInfo([NotNull] this SoftDebuggerAppDomainInfo appDomainInfo,
                                                          [NotNull] ModuleMirror module)
    {
      var assembly = appDomainInfo.TryGetAssemblyInfo(module.Assembly);
      return assembly?.TryGetModuleInfo(module);
    }

    public static bool RemoveAssemblyInfo([NotNull] this SoftDebuggerAppDomainsManager manager,
                                          [NotNull] AssemblyMirror assembly)
    {
      var appdomain = manager.TryGetAppDomainInfo(assembly.Domain);
      // Returns false when the domain is not tracked; the short-circuit keeps the call off a null
      // record.
      return appdomain != null && appdomain.RemoveAssemblyInfo(assembly);
    }

    public static bool RemoveModuleInfo([NotNull] this SoftDebuggerAppDomainsManager manager, [NotNull] ModuleMirror module)
    {
      var assembly = manager.TryGetAssemblyInfo(module.Assembly);
      return assembly != null && assembly.RemoveModuleInfo(module);
    }

    public static bool RemoveModuleInfo([NotNull] this SoftDebuggerAppDomainInfo appDomainInfo, [NotNull] ModuleMirror module)
    {
      var assembly = appDomainInfo.TryGetAssemblyInfo(module.Assembly);
      return assembly != null && assembly.RemoveModuleInfo(module);
    }

    public static void ProcessType([NotNull] this SoftDebuggerAppDomainsManager manager, [NotNull] TypeMirror type)
    {
      // Makes sure the module record exists, creating its domain and assembly records if needed,
      // then passes the type to it.
      var moduleInfo = manager.GetOrCreateModuleInfo(type.Module);
      moduleInfo.ProcessType(type);
    }

    public static void ProcessTypes([NotNull] this SoftDebuggerAppDomainsManager manager, [NotNull] IEnumerable<TypeMirror> types)
    {
      foreach (var type in types)
        manager.ProcessType(type);
    }

    [CanBeNull]
    public static IManagedSymbolDocument GetSymbolDocument([NotNull] this SoftDebuggerAppDomainsManager manager, [NotNull] FileSystemPath url)
    {
      // Asks each cached module, without updating its types, and returns the first non-null
      // document, or null if no module knows the path.
      return manager.GetAllModules().Select(x => x.GetSymbolDocument(url, false)).FirstNotNull();
    }

    [CanBeNull]
    public static IManagedSymbolDocument GetSymbolDocument([NotNull] this SoftDebuggerModuleInfo moduleInfo, [NotNull] FileSystemPath url, bool shouldUpdateTypes)
    {
      // A document from the module's symbol reader takes precedence; a null Reader falls through
      // to the method-based lookup below.
      var doc = moduleInfo.Reader?.GetDocument(url);
      if (doc != null)
        return doc;

      // The fallback from type methods runs only for Mdb and PortablePdb symbols; every other kind
      // returns null.
      switch (moduleInfo.Session.SymbolsKind)
      {
        case DebugSymbolsKind.Mdb:
        case DebugSymbolsKind.PortablePdb:
          var types = moduleInfo.GetTypes(url, shouldUpdateTypes);
          // Collects every method of the matching types whose SourceFile parses to the same path
          // as url; the comparison is done on parsed paths.
          var tmethods = types.SelectMany(x => x.GetMethods().Where(m => FileSystemPath.TryParse(m.SourceFile, FileSystemPathInternStrategy.LOCAL) == url)).ToArray();

          foreach (var tm in tmethods)
          {
            // Only each method's first location is checked; methods without locations, or whose
            // first location is in another file, are skipped.
            var location = tm.Locations.FirstOrDefault();

            if (location == null)
              continue;

            if (FileSystemPath.TryParse(location.SourceFile, FileSystemPathInternStrategy.LOCAL) != url)
              continue;

            var hash = location.SourceFileHash;
            // The first method that passes decides the result: if it has no hash, null is returned
            // and the remaining methods are not tried.
            if (hash == null)
              return null;

            // The document is built from all collected methods, not only the one that supplied the
            // hash.
            return new SoftDebuggerManagedSymbols.SoftDebuggerManagedSymbolDocument(url, hash, tmethods, moduleInfo.Session);
          }

          return null;
      }

      return null;
    }

    [NotNull]
    public static IEnumerable<SoftDebuggerAssemblyInfo> GetAllAssemblies(
      [NotNull] this SoftDebuggerAppDomainsManager manager)
    {
      return manager.GetAllAppDomains().SelectMany(x => x.GetAllAssemblies());
    }

    [NotNull]
    public static IEnumerable<SoftDebuggerModuleInfo> GetAllModules([NotNull] this SoftDebuggerAppDomainsManager manager)
    {
      // Flattens domains to assemblies to modules, so the order follows the manager's domain
      // order.
      return manager.GetAllAssemblies().SelectMany(x => x.GetAllModules());
    }

    public static IEnumerable<MethodMirror> FindMethodsByName([NotNull] this SoftDebuggerAppDomainsManager manager, [NotNull]string function, [NotNull]string[] paramTypes)
    {
      // Older VMs produce an empty sequence rather than an error.
      if (!manager.Session.VirtualMachine.Version.AtLeast(2, 9))
        yield break; // only supported since Mono 2.9.0

      var parenIndex = function.IndexOf('(');
      // The dot search starts at the parenthesis, so dots inside a parameter list are ignored: for
      // "Ns.Type.Method(int)", parenIndex is 14, the separator is 7, the type is "Ns.Type" and the
      // method is "Method".
      var potentialTypeSeparatorIndex = parenIndex != -1 ? function.LastIndexOf('.', parenIndex) : function.LastIndexOf('.');

      // A name with no dot has no type part and yields nothing.
      if (potentialTypeSeparatorIndex != -1)
      {
        // For "Ns.Type." the separator is the last character, so there would be no method name.
        if (potentialTypeSeparatorIndex + 1 == function.Length)
          yield break; // not valid function name, we've found a trailing separator, just bail

        var typeNameToSearch = function.Substring(0, potentialTypeSeparatorIndex);
        var methodName = parenIndex == -1
          ? function.Substring(potentialTypeSeparatorIndex + 1)
          : function.Substring(potentialTypeSeparatorIndex + 1, parenIndex - (potentialTypeSeparatorIndex + 1));

        // Searches every type matching the name and takes methods of that name under instance,
        // static, public and non-public binding.
        var methods = TypeMirrorUtil.ForceGetTypesForName(manager, typeNameToSearch, false, true)
          .SelectMany(x => x.GetMethodsByNameFlags(methodName, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public, false));

        foreach (var methodMirror in methods)
        {
          // Keeps only methods whose parameters match paramTypes.
          if (!TypeMirrorUtil.CheckMethodParams(methodMirror, paramTypes))
            continue;
          yield return methodMirror;
        }
      }
    }
  }
}
