using System.Linq;
using JetBrains.Annotations;
using JetBrains.Metadata.Reader.Impl.CustomDebugInformation;
using Mono.CompilerServices.SymbolWriter;
using Mono.Debugging.Client.ManagedSymbols;

namespace Mono.Debugging.Soft.MdbSymbols
{
  /// <summary>
  /// Method entry of a legacy symbol file, with the document, sequence points and root scope cached on
  /// first use. Legacy symbol files record no kickoff method and no state-machine data.
  /// </summary>
  public class ManagedMdbSymbolMethod : IManagedSymbolMethod
  {
    private readonly MethodEntry                  myMethod;
    private readonly IManagedSymbolReaderInternal myInternalReader;

    public ManagedMdbSymbolMethod([NotNull] MethodEntry method, [NotNull] IManagedSymbolReaderInternal internalReader)
    {
      myMethod = method;
      myInternalReader = internalReader;
    }

    public uint Token => (uint) myMethod.Token;

    public uint? KickoffMethod => null;

    public IManagedSymbolDocument Document => myDocument ?? (myDocument = myInternalReader.GetDocument(myMethod.CompileUnit.SourceFile.Index));

    /// <summary>
    /// The rows of the method's line-number table; each names its own source file. Where a row records no
    /// end, the point ends where it starts.
    /// </summary>
    public IManagedSequencePoint[] SequencePoints => mySequencePoints ??
      (mySequencePoints = myMethod.GetLineNumberTable().LineNumbers
        .Select(x => (IManagedSequencePoint) new ManagedSequencePoint(myInternalReader.GetDocument(x.File), x.Row, x.Column,
          x.EndRow < 0 ? x.Row : x.EndRow, x.EndRow < 0 ? x.Column : x.EndColumn, x.Offset, x.IsHidden))
        .ToArray());

    public IManagedLocalScope RootScope => myRootScope ?? (myRootScope = new ManagedMdbLocalScope(this, myMethod.GetCodeBlocks(), myMethod.GetLocals()));

    public StateMachineHoistedLocalScopesData StateMachineHoistedLocalScopes => null;

    public AsyncMethodSteppingInformationData AsyncMethodSteppingInformation => null;

    private IManagedSymbolDocument  myDocument;
    private IManagedSequencePoint[] mySequencePoints;
    private IManagedLocalScope      myRootScope;
  }
}
