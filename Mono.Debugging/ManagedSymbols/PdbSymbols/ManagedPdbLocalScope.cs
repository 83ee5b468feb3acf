/*
 * Wraps a PDB local scope behind IManagedLocalScope, so a method's scope tree can be walked
 * through children and parent links. Each related object is wrapped on first access and cached in
 * the private fields below, so repeated reads return the same instances. The symbol reader is
 * handed down to every child, parent and method wrapper so that they can resolve documents.
 */
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Metadata.Debug;

namespace Mono.Debugging.Client.ManagedSymbols.PdbSymbols
{
  public class ManagedPdbLocalScope : IManagedLocalScope
  {
    private readonly IManagedSymbolReaderInternal myInternalReader;
    private readonly LocalScope                   myLocalScope;

    public ManagedPdbLocalScope([NotNull] LocalScope localScope, [NotNull] IManagedSymbolReaderInternal internalReader)
    {
      myInternalReader = internalReader;
      myLocalScope = localScope;
    }

    public int StartOffset => myLocalScope.StartOffset;

    public int EndOffset => myLocalScope.EndOffset;

    /// <summary>
    /// Keeps the order of SortedChildScopes and passes the same reader to each child.
    /// </summary>
    public IManagedLocalScope[] Children => myChildren ??
                                            (myChildren = myLocalScope.SortedChildScopes.Select(scope => (IManagedLocalScope) new ManagedPdbLocalScope(scope, myInternalReader)).ToArray());

    public IManagedLocalVariable[] LocalVariables => myLocalVariables ??
                                                     (myLocalVariables = myLocalScope.LocalVariables.Select(variable => (IManagedLocalVariable) new ManagedPdbLocalVariable(variable)).ToArray());

    /// <summary>
    /// Each scope builds its own method wrapper, separate from any wrapper that created this scope.
    /// </summary>
    public IManagedSymbolMethod Method => myMethod ?? (myMethod = new ManagedPdbSymbolMethod(myLocalScope.Method, myInternalReader));

    public IManagedLocalScope Parent
    {
      get
      {
        var parent = myLocalScope.Parent;
        // Null at the root scope; otherwise the parent wrapper is created once and cached.
        return parent == null ? null : myParent ?? (myParent = new ManagedPdbLocalScope(parent, myInternalReader));
      }
    }


    public IManagedImportScope ImportScope
    {
      get
      {
        var importScope = myLocalScope.ImportScope;
        // Null when the scope has no import scope; otherwise wrapped once.
        return importScope == null ? null : myImportScope ?? (myImportScope = new ManagedPdbImportScope(importScope));
      }
    }

    private IManagedLocalVariable[] myLocalVariables;
    private IManagedLocalScope[]    myChildren;
    private IManagedSymbolMethod    myMethod;
    private IManagedLocalScope      myParent;
    private IManagedImportScope     myImportScope;
  }
}
