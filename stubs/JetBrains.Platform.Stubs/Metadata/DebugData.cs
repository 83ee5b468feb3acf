// Replacement for the vendor's symbol-file model (namespace JetBrains.Metadata.Debug): a portable PDB's
// documents, methods, sequence points, local scopes and import scopes, read with System.Reflection.Metadata.
// Document indices are the PDB's 1-based Document row numbers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Reader.Impl.CustomDebugInformation;

namespace JetBrains.Metadata.Debug
{
  public class DebugData
  {
    private static readonly Guid ourStateMachineHoistedLocalScopesKind = new Guid("6DA9A61E-F8C7-4874-BE62-68BC5630DF71");
    private static readonly Guid ourAsyncMethodSteppingInformationKind = new Guid("54FD2AC5-E925-401A-9C2A-F94F171072F8");

    // Owns the memory Reader reads from.
    private readonly MetadataReaderProvider myProvider;
    private readonly DebugDocument[] myDocuments;
    private readonly Dictionary<string, DebugDocument> myDocumentsByUrl = new Dictionary<string, DebugDocument>(StringComparer.Ordinal);

    public DebugData(MetadataReaderProvider provider)
    {
      myProvider = provider;
      Reader = provider.GetMetadataReader();
      myDocuments = Reader.Documents.Select(handle => new DebugDocument(Reader, handle)).ToArray();
      foreach (var document in myDocuments)
        myDocumentsByUrl[document.URL] = document;
    }

    internal MetadataReader Reader { get; }

    public IEnumerable<DebugDocument> Documents => myDocuments;

    /// <summary>
    /// Every method that has sequence points or local scopes.
    /// </summary>
    public IEnumerable<DebugMethod> Methods =>
      Enumerable.Range(1, Reader.MethodDebugInformation.Count).Select(rid => TryGetMethod(new MetadataToken(0x06000000u | (uint) rid))).Where(x => x != null);

    public DebugDocument TryGetDocument(string url) => url != null && myDocumentsByUrl.TryGetValue(url, out var document) ? document : null;

    public DebugDocument TryGetDocument(int index) => index >= 1 && index <= myDocuments.Length ? myDocuments[index - 1] : null;

    /// <summary>
    /// Null for a token that is no method definition of this PDB's module, or a method with no debug data.
    /// </summary>
    public DebugMethod TryGetMethod(MetadataToken token)
    {
      if (token.Table != 0x06 || token.Rid < 1 || token.Rid > Reader.MethodDebugInformation.Count)
        return null;
      var handle = MetadataTokens.MethodDefinitionHandle(token.Rid);
      var info = Reader.GetMethodDebugInformation(handle);
      if (info.SequencePointsBlob.IsNil && Reader.GetLocalScopes(handle).Count == 0)
        return null;
      return new DebugMethod(this, handle, info);
    }

    internal BlobReader? TryGetCustomDebugInformation(EntityHandle parent, bool hoistedScopes)
    {
      var kind = hoistedScopes ? ourStateMachineHoistedLocalScopesKind : ourAsyncMethodSteppingInformationKind;
      foreach (var handle in Reader.GetCustomDebugInformation(parent))
      {
        var information = Reader.GetCustomDebugInformation(handle);
        if (Reader.GetGuid(information.Kind) == kind)
          return Reader.GetBlobReader(information.Value);
      }
      return null;
    }
  }

  public class DebugDocument
  {
    internal DebugDocument(MetadataReader reader, DocumentHandle handle)
    {
      var document = reader.GetDocument(handle);
      URL = reader.GetString(document.Name);
      ChecksumAlgorithmId = reader.GetGuid(document.HashAlgorithm);
      Checksum = reader.GetBlobBytes(document.Hash);
    }

    public string URL { get; }
    public Guid ChecksumAlgorithmId { get; }
    public byte[] Checksum { get; }
  }

  public class DebugMethod
  {
    private readonly DebugData myData;
    private readonly MethodDefinitionHandle myHandle;
    private LocalScope myRootScope;

    internal DebugMethod(DebugData data, MethodDefinitionHandle handle, MethodDebugInformation info)
    {
      myData = data;
      myHandle = handle;
      Token = new MetadataToken((uint) MetadataTokens.GetToken(handle));
      var kickoff = info.GetStateMachineKickoffMethod();
      KickoffMethod = kickoff.IsNil ? null : new MetadataToken((uint) MetadataTokens.GetToken(kickoff));
      SequencePoints = info.GetSequencePoints().Select(x => new SequencePoint(x)).ToArray();
    }

    public MetadataToken Token { get; }

    public MetadataToken? KickoffMethod { get; }

    public SequencePoint[] SequencePoints { get; }

    /// <summary>
    /// The documents the sequence points are in, each once, in order of first use.
    /// </summary>
    public IEnumerable<int> SequencePointsDocumentIndices => SequencePoints.Select(x => x.DocumentIndex).Distinct();

    /// <summary>
    /// The one document all sequence points are in; throws when there is none or more than one.
    /// </summary>
    public int SingleDocumentIndex() => SequencePointsDocumentIndices.Single();

    /// <summary>
    /// The outermost local scope; a method whose PDB holds no scope gets an empty one.
    /// </summary>
    public LocalScope RootScope => myRootScope ?? (myRootScope = LocalScope.BuildTree(this, myData.Reader, myData.Reader.GetLocalScopes(myHandle)));

    public StateMachineHoistedLocalScopesData StateMachineHoistedLocalScopes =>
      myData.TryGetCustomDebugInformation(myHandle, true) is BlobReader blob ? StateMachineHoistedLocalScopesData.Read(blob) : null;

    public AsyncMethodSteppingInformationData AsyncMethodSteppingInformation =>
      myData.TryGetCustomDebugInformation(myHandle, false) is BlobReader blob ? AsyncMethodSteppingInformationData.Read(blob) : null;
  }

  public class SequencePoint
  {
    internal SequencePoint(System.Reflection.Metadata.SequencePoint point)
    {
      DocumentIndex = MetadataTokens.GetRowNumber(point.Document);
      IlOffset = point.Offset;
      IsHidden = point.IsHidden;
      StartLine = point.StartLine;
      StartColumn = point.StartColumn;
      EndLine = point.EndLine;
      EndColumn = point.EndColumn;
    }

    public int DocumentIndex { get; }
    public int IlOffset { get; }
    public bool IsHidden { get; }
    public int StartLine { get; }
    public int StartColumn { get; }
    public int EndLine { get; }
    public int EndColumn { get; }
  }

  public class LocalScope
  {
    private readonly List<LocalScope> myChildren = new List<LocalScope>();

    private LocalScope(DebugMethod method, LocalScope parent, int startOffset, int endOffset, DebugLocalVariable[] variables, ImportScope importScope)
    {
      Method = method;
      Parent = parent;
      StartOffset = startOffset;
      EndOffset = endOffset;
      LocalVariables = variables;
      ImportScope = importScope;
      parent?.myChildren.Add(this);
    }

    public DebugMethod Method { get; }
    public LocalScope Parent { get; }
    public int StartOffset { get; }
    /// <summary>
    /// First IL offset past the scope.
    /// </summary>
    public int EndOffset { get; }
    public DebugLocalVariable[] LocalVariables { get; }
    public ImportScope ImportScope { get; }
    public IEnumerable<LocalScope> SortedChildScopes => myChildren.OrderBy(x => x.StartOffset);

    /// <summary>
    /// The PDB lists a method's scopes by start offset, outer before inner, so each scope's parent is the
    /// nearest earlier scope that contains it. The first scope is the root when it holds all others; else an
    /// empty root spanning them all is made.
    /// </summary>
    internal static LocalScope BuildTree(DebugMethod method, MetadataReader reader, LocalScopeHandleCollection handles)
    {
      var scopes = handles.Select(reader.GetLocalScope).ToList();
      LocalScope root;
      if (scopes.Count > 0 && scopes.All(x => x.StartOffset >= scopes[0].StartOffset && x.EndOffset <= scopes[0].EndOffset))
      {
        root = Create(method, null, reader, scopes[0]);
        scopes.RemoveAt(0);
      }
      else
        root = new LocalScope(method, null, scopes.Count == 0 ? 0 : scopes.Min(x => x.StartOffset), scopes.Count == 0 ? 0 : scopes.Max(x => x.EndOffset),
          Array.Empty<DebugLocalVariable>(), null);

      var open = new Stack<LocalScope>();
      open.Push(root);
      foreach (var scope in scopes)
      {
        while (open.Count > 1 && !(scope.StartOffset >= open.Peek().StartOffset && scope.EndOffset <= open.Peek().EndOffset))
          open.Pop();
        open.Push(Create(method, open.Peek(), reader, scope));
      }
      return root;
    }

    private static LocalScope Create(DebugMethod method, LocalScope parent, MetadataReader reader, System.Reflection.Metadata.LocalScope scope)
    {
      var variables = scope.GetLocalVariables().Select(x => new DebugLocalVariable(reader, reader.GetLocalVariable(x))).ToArray();
      var importScope = scope.ImportScope.IsNil ? null : new ImportScope(reader, scope.ImportScope);
      return new LocalScope(method, parent, scope.StartOffset, scope.EndOffset, variables, importScope);
    }
  }

  public class DebugLocalVariable
  {
    internal DebugLocalVariable(MetadataReader reader, LocalVariable variable)
    {
      Name = reader.GetString(variable.Name);
      IlIndex = variable.Index;
    }

    public string Name { get; }
    /// <summary>
    /// Slot of the variable in the method's IL locals.
    /// </summary>
    public int IlIndex { get; }
  }

  public class ImportScope
  {
    private readonly MetadataReader myReader;
    private readonly ImportScopeHandle myParent;

    internal ImportScope(MetadataReader reader, ImportScopeHandle handle)
    {
      myReader = reader;
      var scope = reader.GetImportScope(handle);
      myParent = scope.Parent;
      Imports = scope.GetImports().Select(x => new DebugImport(reader, x)).ToArray();
    }

    public ImportScope Parent => myParent.IsNil ? null : new ImportScope(myReader, myParent);

    public DebugImport[] Imports { get; }
  }

  public class DebugImport
  {
    internal DebugImport(MetadataReader reader, ImportDefinition import)
    {
      Kind = import.Kind;
      Alias = import.Alias.IsNil ? null : System.Text.Encoding.UTF8.GetString(reader.GetBlobBytes(import.Alias));
      var hasNamespace = import.Kind is ImportDefinitionKind.ImportNamespace or ImportDefinitionKind.ImportAssemblyNamespace or ImportDefinitionKind.AliasNamespace
        or ImportDefinitionKind.AliasAssemblyNamespace or ImportDefinitionKind.ImportXmlNamespace;
      TargetNamespace = hasNamespace ? System.Text.Encoding.UTF8.GetString(reader.GetBlobBytes(import.TargetNamespace)) : null;
    }

    public ImportDefinitionKind Kind { get; }
    /// <summary>
    /// The alias an aliasing import declares; null for other imports.
    /// </summary>
    public string Alias { get; }
    /// <summary>
    /// The imported or aliased namespace; null for imports of a type or an assembly.
    /// </summary>
    public string TargetNamespace { get; }
  }
}
