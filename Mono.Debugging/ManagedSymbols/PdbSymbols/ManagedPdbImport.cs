/*
 * Adapts one decoded symbol-file import to the import interface, passing its kind, alias and
 * target namespace straight through.
 */
using System.Reflection.Metadata;
using JetBrains.Annotations;
using JetBrains.Metadata.Debug;

namespace Mono.Debugging.Client.ManagedSymbols.PdbSymbols
{
  /// <summary>
  /// Exposes one import of a symbol-file import scope.
  /// </summary>
  public class ManagedPdbImport : IManagedImport
  {
    private readonly DebugImport myImport;

    public ManagedPdbImport([NotNull] DebugImport import)
    {
      myImport = import;
    }

    /// <summary>
    /// The wrapped import sets Alias to null for non-aliasing imports and TargetNamespace to null
    /// for non-namespace kinds.
    /// </summary>
    public ImportDefinitionKind Kind => myImport.Kind;
    public string Alias => myImport.Alias;
    public string TargetNamespace => myImport.TargetNamespace;
  }
}
