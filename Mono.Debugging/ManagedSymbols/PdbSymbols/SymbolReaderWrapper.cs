/*
 * Presents a module debug-data provider as an IManagedSymbolReader, forwarding each query and
 * passing along the flag that allows lookups from the host.
 */
using JetBrains.Annotations;
using JetBrains.Util;

namespace Mono.Debugging.Client.ManagedSymbols.PdbSymbols
{
  public class SymbolReaderWrapper : IManagedSymbolReader
  {
    public SymbolReaderWrapper([NotNull] IModuleDebugDataProviderInternal provider, bool canGetInfoFromHost)
    {
      myProvider = provider;
      myCanGetInfoFromHost = canGetInfoFromHost;
    }

    public IManagedSymbolMethod GetMethod(uint token)
      => myProvider.GetMethod(token, myCanGetInfoFromHost);

    public IManagedSymbolDocument GetDocument(FileSystemPath url)
      => myProvider.GetDocument(url, myCanGetInfoFromHost);
    
    /// <summary>
    /// The host flag is not passed here; the provider's GetDocuments takes no such argument.
    /// </summary>
    public IManagedSymbolDocument[] GetDocuments()
      => myProvider.GetDocuments();

    /// <summary>
    /// Releases nothing; the provider is not disposed by this wrapper.
    /// </summary>
    public void Dispose()
    {
    }

    private readonly IModuleDebugDataProviderInternal myProvider;
    private readonly bool                             myCanGetInfoFromHost;
  }
}
