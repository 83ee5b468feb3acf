/*
 * Adapts a PDB sequence point to ManagedSequencePoint by passing its positions, IL offset and
 * hidden flag straight through. Its source document is looked up through the symbol reader by the
 * point's document index on first access and then cached, because each reader lookup builds a new
 * document wrapper.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Metadata.Debug;

namespace Mono.Debugging.Client.ManagedSymbols.PdbSymbols
{
  public class ManagedPdbSequencePoint : ManagedSequencePoint
  {
    private readonly IManagedSymbolReaderInternal myInternalReader;
    private readonly SequencePoint                mySequencePoint;

    public override int StartLine   => mySequencePoint.StartLine;
    public override int EndLine     => mySequencePoint.EndLine;
    public override int StartColumn => mySequencePoint.StartColumn;
    public override int EndColumn   => mySequencePoint.EndColumn;
    public override int Offset      => mySequencePoint.IlOffset;
    public override bool IsHidden => mySequencePoint.IsHidden;

    public override IManagedSymbolDocument Document
    {
      get
      {
        // A cached document skips the reader lookup, so the KeyNotFoundException can only come
        // from the first access.
        if (myDocument != null)
          return myDocument;

        var document              = myInternalReader.GetDocument(mySequencePoint.DocumentIndex);
        // A missing index fails here rather than returning null, so callers of Document never see
        // null.
        if (document == null) throw new KeyNotFoundException("Failed to TryGetDocument for mySequencePoint.SourceIndex");
        return myDocument = document;
      }
    }

    private IManagedSymbolDocument myDocument;

    public ManagedPdbSequencePoint([NotNull] SequencePoint sequencePoint, [NotNull] IManagedSymbolReaderInternal internalReader)
    {
      mySequencePoint = sequencePoint;
      myInternalReader = internalReader;
    }
  }
}
