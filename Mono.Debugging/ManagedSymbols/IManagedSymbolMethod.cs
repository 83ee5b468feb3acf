using System;
using System.Reflection.Metadata;
using JetBrains.Metadata.Reader.Impl.CustomDebugInformation;
using JetBrains.Util;

namespace Mono.Debugging.Client.ManagedSymbols
{
  public interface IManagedSymbolMethod
  {
    uint Token { get; }

    /// <summary>
    /// Token of the method a state machine's MoveNext was made from; null for other methods.
    /// </summary>
    uint? KickoffMethod { get; }

    IManagedSymbolDocument Document { get; }

    IManagedSequencePoint[] SequencePoints { get; }

    IManagedLocalScope RootScope { get; }

    /// <summary>
    /// Null when the symbols hold none.
    /// </summary>
    StateMachineHoistedLocalScopesData StateMachineHoistedLocalScopes { get; }

    /// <summary>
    /// Null when the symbols hold none.
    /// </summary>
    AsyncMethodSteppingInformationData AsyncMethodSteppingInformation { get; }
  }

  public interface IManagedSymbolDocument
  {
    DebugDataOrigin Origin { get; }

    FileSystemPath URL { get; }

    Guid CheckSumAlgorithmId { get; }

    byte[] Checksum { get; }

    IManagedSymbolMethod[] Methods { get; }
  }

  /// <summary>
  /// Lines and columns are 1-based; Offset is the IL offset.
  /// </summary>
  public interface IManagedSequencePoint
  {
    int StartLine { get; }
    int EndLine { get; }
    int StartColumn { get; }
    int EndColumn { get; }
    int Offset { get; }
    bool IsHidden { get; }
    IManagedSymbolDocument Document { get; }
  }

  /// <summary>
  /// A lexical scope of a method's IL, from StartOffset up to (not including) EndOffset.
  /// </summary>
  public interface IManagedLocalScope
  {
    int StartOffset { get; }
    int EndOffset { get; }
    IManagedLocalScope[] Children { get; }
    IManagedLocalVariable[] LocalVariables { get; }
    IManagedSymbolMethod Method { get; }
    IManagedLocalScope Parent { get; }
    IManagedImportScope ImportScope { get; }
  }

  public interface IManagedLocalVariable
  {
    string Name { get; }
    int IlIndex { get; }
  }

  public interface IManagedImportScope
  {
    IManagedImportScope Parent { get; }
    IManagedImport[] Imports { get; }
  }

  /// <summary>
  /// One using directive or alias in scope.
  /// </summary>
  public interface IManagedImport
  {
    ImportDefinitionKind Kind { get; }
    string Alias { get; }
    string TargetNamespace { get; }
  }
}
