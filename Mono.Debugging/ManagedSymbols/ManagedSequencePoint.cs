/*
 * Holds one sequence point's document, source span, IL offset and hidden flag, and formats them
 * for display. Every getter is virtual, so a subclass built with the protected constructor can
 * compute its values instead of using the stored fields.
 */
namespace Mono.Debugging.Client.ManagedSymbols
{
  /// <summary>
  /// A sequence point holding its values; subclasses may take them from elsewhere.
  /// </summary>
  public class ManagedSequencePoint : IManagedSequencePoint
  {
    /// <summary>
    /// Leaves every field at its default, so it is only useful to a subclass that overrides the
    /// getters.
    /// </summary>
    protected ManagedSequencePoint()
    {
    }

    public ManagedSequencePoint(IManagedSymbolDocument document, int startLine, int startColumn, int endLine, int endColumn, int offset, bool isHidden)
    {
      myDocument = document;
      myStartLine = startLine;
      myStartColumn = startColumn;
      myEndLine = endLine;
      myEndColumn = endColumn;
      myOffset = offset;
      myIsHidden = isHidden;
    }

    public virtual int StartLine => myStartLine;
    public virtual int EndLine => myEndLine;
    public virtual int StartColumn => myStartColumn;
    public virtual int EndColumn => myEndColumn;
    public virtual int Offset => myOffset;
    public virtual bool IsHidden => myIsHidden;
    public virtual IManagedSymbolDocument Document => myDocument;

    /// <summary>
    /// For example, offset 26 with span 15:13 to 15:37 prints "IL_001A (15:13)-(15:37)". A hidden
    /// point prints only its offset.
    /// </summary>
    public override string ToString() => IsHidden ? $"IL_{Offset:X4} (hidden)" : $"IL_{Offset:X4} ({StartLine}:{StartColumn})-({EndLine}:{EndColumn})";

    private readonly IManagedSymbolDocument myDocument;
    private readonly int myStartLine;
    private readonly int myStartColumn;
    private readonly int myEndLine;
    private readonly int myEndColumn;
    private readonly int myOffset;
    private readonly bool myIsHidden;
  }
}
