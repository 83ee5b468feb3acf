/*
 * Declares the lookups a session makes over the app domains, assemblies and modules it has seen
 * load. It is generic over the debugger's own domain, assembly and module types.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Util;
using Mono.Debugging.Client.ManagedSymbols;

namespace Mono.Debugging.Client.AppDomainsInfo
{
    /// <summary>
    /// The app domains, assemblies and modules a session has seen load.
    /// </summary>
    public interface IAppDomainsManager<TAppDomain, TAssembly, TModule>
    {
        [NotNull] ICollection<TAppDomain> GetAllAppDomains();

        [CanBeNull] IModuleInfo<TModule> TryGetModuleInfo([NotNull] TModule module);

        [NotNull] IEnumerable<IModuleInfo<TModule>> GetModulesForMvid(Guid mvid);

        /// <summary>
        /// One file can belong to several modules, so each document comes paired with its module.
        /// </summary>
        [NotNull] IEnumerable<Tuple<IManagedSymbolDocument, IModuleInfo<TModule>>> GetSymbolDocumentsWithModules([NotNull] FileSystemPath fileName);

        [CanBeNull] IManagedSymbolDocument GetFirstSymbolDocument([NotNull] FileSystemPath fileName);
    }

    /// <summary>
    /// The out variance lets module info over a derived module type stand in for one over its base
    /// type.
    /// </summary>
    public interface IModuleInfo<out TModule>
    {
        [NotNull] TModule Module { get; }
        Guid Mvid { get; }
        [CanBeNull] IManagedSymbolReader Reader { get; }
    }
}
