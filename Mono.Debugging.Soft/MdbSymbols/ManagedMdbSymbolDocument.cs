using System;
using JetBrains.Annotations;
using JetBrains.Util;
using Mono.CompilerServices.SymbolWriter;
using Mono.Debugging.Client.ManagedSymbols;

namespace Mono.Debugging.Soft.MdbSymbols
{
  /// <summary>
  /// Source-file entry of a legacy symbol file; the method list is asked of the reader every time.
  /// </summary>
  public class ManagedMdbSymbolDocument : IManagedSymbolDocument
  {
    // Legacy symbol files hold MD5 checksums.
    private static readonly Guid ourMd5AlgorithmId = new Guid("406ea660-64cf-4c82-b6f0-42d48172a799");

    private readonly SourceFileEntry              mySource;
    private readonly IManagedSymbolReaderInternal myInternalReader;

    public ManagedMdbSymbolDocument([NotNull] SourceFileEntry source, [NotNull] IManagedSymbolReaderInternal internalReader)
    {
      mySource = source;
      myInternalReader = internalReader;
      URL = FileSystemPath.TryParse(source.FileName, FileSystemPathInternStrategy.INTERN);
    }

    public DebugDataOrigin Origin => DebugDataOrigin.MDB;

    public FileSystemPath URL { get; }

    public Guid CheckSumAlgorithmId => ourMd5AlgorithmId;

    public byte[] Checksum => mySource.Checksum;

    public IManagedSymbolMethod[] Methods => myInternalReader.GetMethodsFromDocument(URL);
  }
}
