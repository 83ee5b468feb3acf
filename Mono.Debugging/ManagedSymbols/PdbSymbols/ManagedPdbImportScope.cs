/*
 * Wraps a PDB import scope behind IManagedImportScope, building parent and import wrappers lazily
 * and caching them.
 */
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Metadata.Debug;

namespace Mono.Debugging.Client.ManagedSymbols.PdbSymbols
{
  public class ManagedPdbImportScope : IManagedImportScope
  {
    private readonly ImportScope myImportScope;
    private IManagedImportScope  myParent;
    private IManagedImport[]     myImports;
    
    public ManagedPdbImportScope([NotNull] ImportScope importScope)
    {
      myImportScope = importScope;
    }

    public IManagedImportScope Parent
    {
      get
      {
        var parent = myImportScope.Parent;
        // Null when the underlying scope has no parent; otherwise the wrapper is built once and
        // reused.
        return parent == null ? null : myParent ?? (myParent = new ManagedPdbImportScope(parent));
      }
    }

    /// <summary>
    /// The array is built on first read, so later reads return the same array.
    /// </summary>
    public IManagedImport[] Imports => myImports ?? (myImports = myImportScope.Imports.Select(x => (IManagedImport) new ManagedPdbImport(x)).ToArray());
  }
}
