using System.Linq;
using JetBrains.Annotations;
using Mono.CompilerServices.SymbolWriter;
using Mono.Debugging.Client.ManagedSymbols;

namespace Mono.Debugging.Soft.MdbSymbols
{
  /// <summary>
  /// A method's root scope or one of its code blocks in a legacy symbol file. Blocks and locals name their
  /// parent block by its index plus one; 0 or less is the method itself.
  /// </summary>
  public class ManagedMdbLocalScope : IManagedLocalScope
  {
    private readonly CodeBlockEntry[]       myBlocks;
    private readonly LocalVariableEntry[]   myLocals;
    private readonly CodeBlockEntry         myBlock;
    private readonly int                    myNumber;
    private          IManagedLocalScope[]   myChildren;

    /// <summary>
    /// The root scope, spanning the whole method body, whose size the file does not record.
    /// </summary>
    public ManagedMdbLocalScope([NotNull] IManagedSymbolMethod method, [NotNull] CodeBlockEntry[] blocks, [NotNull] LocalVariableEntry[] locals)
      : this(method, null, null, blocks, locals)
    {
    }

    private ManagedMdbLocalScope(IManagedSymbolMethod method, IManagedLocalScope parent, CodeBlockEntry block, CodeBlockEntry[] blocks, LocalVariableEntry[] locals)
    {
      Method = method;
      Parent = parent;
      myBlock = block;
      myBlocks = blocks;
      myLocals = locals;
      myNumber = block == null ? 0 : block.Index + 1;
      LocalVariables = locals.Where(x => (x.BlockIndex < 0 ? 0 : x.BlockIndex) == myNumber).Select(x => (IManagedLocalVariable) new Variable(x)).ToArray();
    }

    public int StartOffset => myBlock?.StartOffset ?? 0;

    public int EndOffset => myBlock?.EndOffset ?? int.MaxValue;

    public IManagedLocalScope[] Children => myChildren ?? (myChildren = myBlocks
      .Where(x => (x.Parent < 0 ? 0 : x.Parent) == myNumber)
      .OrderBy(x => x.StartOffset)
      .Select(x => (IManagedLocalScope) new ManagedMdbLocalScope(Method, this, x, myBlocks, myLocals))
      .ToArray());

    public IManagedLocalVariable[] LocalVariables { get; }

    public IManagedSymbolMethod Method { get; }

    public IManagedLocalScope Parent { get; }

    /// <summary>
    /// Legacy symbol files record no imports.
    /// </summary>
    public IManagedImportScope ImportScope => null;

    private class Variable : IManagedLocalVariable
    {
      public Variable(LocalVariableEntry entry)
      {
        Name = entry.Name;
        IlIndex = entry.Index;
      }

      public string Name { get; }
      public int IlIndex { get; }
    }
  }
}
