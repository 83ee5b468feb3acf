/*
 * Contract for keeping assembly metadata per debugger module. Module loads are passed in, and
 * metadata or a method table can later be looked up or cleared for the same module. An app domain
 * can also be asked for a set of namespace names.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Reader.API;

namespace Mono.Debugging.Win32
{
  // Storage metadata assembly per CorDebugModule
  public interface IModuleMetadataStorage
  {
    MetadataLoader Loader { get; }
    void HandleModuleLoad(ICorDebugModule module);
    /// <summary>
    /// Both lookups by module are annotated NotNull, so callers must pass a module.
    /// </summary>
    void ClearMetadataForModule([NotNull] ICorDebugModule module);
    IMetadataAssemblyInternals GetMetadataForModule([NotNull] ICorDebugModule module);
    MethodTable GetMethodTableForModule(ICorDebugModule module);
    ISet<string> GetExtensionMethodNamespacesForAppDomain(ICorDebugAppDomain appDomain);
  }
}
