using System;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Util;
using Mono.Debugger.Soft;
using Mono.Debugging.Client;
using Mono.Debugging.Client.ManagedSymbols;

namespace Mono.Debugging.Soft.SoftDebuggerManagedSymbols
{
  /// <summary>
  /// A source document as the running debuggee describes it: its hash and the methods with code in
  /// it, with the line table the debugger agent reports.
  /// </summary>
  public class SoftDebuggerManagedSymbolDocument : IManagedSymbolDocument
  {
    private static readonly Guid ourMd5 = new Guid("406ea660-64cf-4c82-b6f0-42d48172a799");
    private static readonly Guid ourSha1 = new Guid("ff1816ec-aa5e-4d10-87f7-6f4963833460");
    private static readonly Guid ourSha256 = new Guid("8829d00f-11b8-4213-878b-770e8597ac16");

    public SoftDebuggerManagedSymbolDocument([NotNull] FileSystemPath url, [NotNull] byte[] hash, [NotNull] MethodMirror[] methods, [NotNull] SoftDebuggerSession session)
    {
      URL = url;
      Checksum = hash;
      Origin = session.SymbolsKind == DebugSymbolsKind.Mdb ? DebugDataOrigin.MDB : DebugDataOrigin.PDB;
      Methods = methods.Select(x => (IManagedSymbolMethod) new SoftDebuggerManagedSymbolMethod(x, this)).ToArray();
    }

    public DebugDataOrigin Origin { get; }
    public FileSystemPath URL { get; }
    public byte[] Checksum { get; }
    public IManagedSymbolMethod[] Methods { get; }

    /// <summary>
    /// Told by the hash's length: MD5, SHA1 or SHA256.
    /// </summary>
    public Guid CheckSumAlgorithmId => Checksum.Length == 16 ? ourMd5 : Checksum.Length == 20 ? ourSha1 : ourSha256;
  }

  /// <summary>
  /// A debuggee method; it carries sequence points only, no scopes. Where the agent knows no end
  /// (-1), a point ends where it starts.
  /// </summary>
  public class SoftDebuggerManagedSymbolMethod : IManagedSymbolMethod
  {
    // Line number compilers give to hidden sequence points.
    private const int HiddenLine = 0xfeefee;

    public SoftDebuggerManagedSymbolMethod([NotNull] MethodMirror method, [NotNull] IManagedSymbolDocument document)
    {
      Token = (uint) method.MetadataToken;
      Document = document;
      SequencePoints = method.Locations
        .Select(x => (IManagedSequencePoint) new ManagedSequencePoint(document, x.LineNumber, x.ColumnNumber,
          x.EndLineNumber < 0 ? x.LineNumber : x.EndLineNumber, x.EndColumnNumber < 0 ? x.ColumnNumber : x.EndColumnNumber, x.ILOffset,
          x.LineNumber <= 0 || x.LineNumber == HiddenLine))
        .ToArray();
    }

    public uint Token { get; }
    public uint? KickoffMethod => null;
    public IManagedSymbolDocument Document { get; }
    public IManagedSequencePoint[] SequencePoints { get; }
    public IManagedLocalScope RootScope => null;
    public JetBrains.Metadata.Reader.Impl.CustomDebugInformation.StateMachineHoistedLocalScopesData StateMachineHoistedLocalScopes => null;
    public JetBrains.Metadata.Reader.Impl.CustomDebugInformation.AsyncMethodSteppingInformationData AsyncMethodSteppingInformation => null;
  }
}
