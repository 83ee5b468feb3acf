/*
 * Contract for per-module metadata storage: filled when a module loads, cleared per module, and
 * queried for assembly metadata, method tables and an app domain's extension-method namespaces.
 * Only the namespace set is never null.
 */
using System.Collections.Generic;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Metadata.Reader.API;

namespace Mono.Debugging.Win32
{
  public interface IModuleMetadataStorage
  {
    MetadataLoader Loader { get; }

    void HandleModuleLoad([Client.NotNull]  ICorDebugModule module);
    void ClearMetadataForModule([Client.NotNull]  ICorDebugModule module);

    [Client.CanBeNull]  IMetadataAssemblyInternals GetMetadataForModule([Client.NotNull]  ICorDebugModule module);
    [Client.CanBeNull]  MethodTable GetMethodTableForModule([Client.NotNull]  ICorDebugModule module);
    [Client.NotNull]  ISet<string> GetExtensionMethodNamespacesForAppDomain([Client.NotNull]  ICorDebugAppDomain appDomain);
  }
}
