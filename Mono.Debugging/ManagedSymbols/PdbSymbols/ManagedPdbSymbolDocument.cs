/*
 * Wraps a PDB document, parsing its URL into an interned path once at construction and passing the
 * checksum fields through. Its method list comes from the reader's document-to-methods map, keyed
 * by a path parsed the same way, so lookups from a document match the map's keys.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Metadata.Debug;
using JetBrains.Util;

namespace Mono.Debugging.Client.ManagedSymbols.PdbSymbols
{
  public class ManagedPdbSymbolDocument : IManagedSymbolDocument
  {
    private readonly IManagedSymbolReaderInternal myInternalReader;
    private readonly DebugDocument                myDocument;

    public DebugDataOrigin Origin { get; }

    public FileSystemPath URL { get; }

    public Guid CheckSumAlgorithmId => myDocument.ChecksumAlgorithmId;

    public byte[] Checksum => myDocument.Checksum;

    /// <summary>
    /// Each call returns a new array from the reader; the first call anywhere triggers the reader's
    /// one-time map build.
    /// </summary>
    public IManagedSymbolMethod[] Methods => myInternalReader.GetMethodsFromDocument(URL);


    public ManagedPdbSymbolDocument([NotNull] DebugDocument document, [NotNull] IManagedSymbolReaderInternal internalReader, DebugDataOrigin origin)
    {
      myDocument = document;
      URL = FileSystemPath.TryParse(myDocument.URL, FileSystemPathInternStrategy.INTERN);
      myInternalReader = internalReader;
      Origin = origin;
    }
  }
}
