using System;
using System.IO;
using JetBrains.Util;

namespace Mono.Debugging.Client.ManagedSymbols
{
  /// <summary>
  /// A module's symbols: its methods by metadata token and its source documents.
  /// </summary>
  public interface IManagedSymbolReader : IDisposable
  {
    /// <summary>
    /// Null when the symbols hold nothing for the token.
    /// </summary>
    IManagedSymbolMethod GetMethod(uint token);

    /// <summary>
    /// Null when the symbols hold no document with that path.
    /// </summary>
    IManagedSymbolDocument GetDocument(FileSystemPath url);

    IManagedSymbolDocument[] GetDocuments();
  }

  /// <summary>
  /// What the symbol wrappers ask of the reader that made them.
  /// </summary>
  public interface IManagedSymbolReaderInternal : IManagedSymbolReader
  {
    /// <summary>
    /// Document by its index in the symbol file.
    /// </summary>
    IManagedSymbolDocument GetDocument(int index);

    /// <summary>
    /// The methods with code in that document; empty when there are none.
    /// </summary>
    IManagedSymbolMethod[] GetMethodsFromDocument(FileSystemPath url);
  }

  /// <summary>
  /// Opens the symbols of an assembly (found beside it) or of a symbol stream; null when it cannot or the
  /// symbols kind is not its own.
  /// </summary>
  public interface IManagedSymbolReaderFactory
  {
    IManagedSymbolReader CreateManagedSymbolReader(FileSystemPath assemblyPath, DebugSymbolsKind symbolsKind);

    IManagedSymbolReader CreateManagedSymbolReader(Stream stream, DebugSymbolsKind symbolsKind);
  }

  /// <summary>
  /// Answers a module's symbol queries for SymbolReaderWrapper; canGetInfoFromHost tells whether the
  /// host may be asked for data the module's own symbols lack.
  /// </summary>
  public interface IModuleDebugDataProviderInternal
  {
    IManagedSymbolMethod GetMethod(uint token, bool canGetInfoFromHost);

    IManagedSymbolDocument GetDocument(FileSystemPath url, bool canGetInfoFromHost);

    IManagedSymbolDocument[] GetDocuments();
  }
}
