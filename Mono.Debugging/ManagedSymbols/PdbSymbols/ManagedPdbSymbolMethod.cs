/*
 * Wraps a PDB method behind IManagedSymbolMethod, handing the raw token, kickoff method and
 * state-machine data straight through. The document, sequence points and root scope are wrapped on
 * first access and cached in the fields at the end, so repeated reads return the same objects.
 * Sequence points and scopes receive the same symbol reader, which they use to resolve documents
 * by index.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Metadata.Debug;
using JetBrains.Metadata.Reader.Impl.CustomDebugInformation;

namespace Mono.Debugging.Client.ManagedSymbols.PdbSymbols
{
  public class ManagedPdbSymbolMethod : IManagedSymbolMethod
  {
    private readonly IManagedSymbolReaderInternal myInternalReader;
    private readonly DebugMethod                  myMethod;

    public ManagedPdbSymbolMethod([NotNull] DebugMethod method, [NotNull] IManagedSymbolReaderInternal internalReader)
    {
      myMethod = method;
      myInternalReader = internalReader;
    }

    public uint Token => myMethod.Token.Value;

    /// <summary>
    /// Null when the debug data records no kickoff method for this method.
    /// </summary>
    public uint? KickoffMethod => myMethod.KickoffMethod?.Value;

    public IManagedSymbolDocument Document
    {
      get
      {
        if (myDocument != null)
          return myDocument;

        // The method's document is resolved through its single document index, then looked up
        // through the reader.
        var documentIndex              = myMethod.SingleDocumentIndex();
        var document                   = myInternalReader.GetDocument(documentIndex);
        // A missing document throws instead of returning null, and a failed lookup is not cached,
        // so later reads retry.
        return myDocument = document ?? throw new KeyNotFoundException($"Failed to GetDocument for index {documentIndex}");
      }
    }

    public IManagedSequencePoint[] SequencePoints => mySequencePoints ??
                                                     (mySequencePoints = myMethod.SequencePoints.Select(x => (IManagedSequencePoint) new ManagedPdbSequencePoint(x, myInternalReader)).ToArray());

    /// <summary>
    /// The scope wrapper is built once per method wrapper; its children and parent are wrapped
    /// lazily in turn.
    /// </summary>
    public IManagedLocalScope RootScope => myLocalScope ?? (myLocalScope = new ManagedPdbLocalScope(myMethod.RootScope, myInternalReader));

    public StateMachineHoistedLocalScopesData StateMachineHoistedLocalScopes => myMethod.StateMachineHoistedLocalScopes;
    public AsyncMethodSteppingInformationData AsyncMethodSteppingInformation => myMethod.AsyncMethodSteppingInformation;

    private IManagedSymbolDocument myDocument;
    private IManagedSequencePoint[] mySequencePoints;
    private IManagedLocalScope     myLocalScope;
  }
}
