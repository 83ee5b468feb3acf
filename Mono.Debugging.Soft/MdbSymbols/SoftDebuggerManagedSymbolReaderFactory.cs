/*
 * Creates managed symbol readers from a file path or a stream, choosing Mono .mdb or PDB reading
 * according to the requested DebugSymbolsKind. For the combined kind, the .mdb reader is tried
 * first and the PDB reader only when that gives null. Mdb reading happens here. The path is
 * checked, the .mdb file beside it is loaded into memory and the stream overload parses it, with
 * failures logged and returned as null. PDB reading is delegated to a
 * ManagedPdbSymbolReaderFactory made on first need and reused afterwards.
 */
using System;
using System.IO;
using JetBrains.Annotations;
using JetBrains.Util;
using JetBrains.Util.Logging;
using Mono.CompilerServices.SymbolWriter;
using Mono.Debugging.Client;
using Mono.Debugging.Client.ManagedSymbols;
using Mono.Debugging.Client.ManagedSymbols.PdbSymbols;

namespace Mono.Debugging.Soft.MdbSymbols
{
  public class SoftDebuggerManagedSymbolReaderFactory : IManagedSymbolReaderFactory
  {
    /// <summary>
    /// The logger is obtained under the PDB factory's type, so this class's messages appear under
    /// that name.
    /// </summary>
    private readonly ILogger myLogger = Logger.GetLogger<ManagedPdbSymbolReaderFactory>();

    /// <summary>
    /// Created by the first PDB request from either overload and shared by later ones.
    /// </summary>
    [CanBeNull] private ManagedPdbSymbolReaderFactory myPdbSymbolReaderFactory;

    public IManagedSymbolReader CreateManagedSymbolReader(FileSystemPath assemblyPath, DebugSymbolsKind symbolsKind)
    {
      switch (symbolsKind)
      {
        // Mdb first, PDB as fallback. For example, an assembly with no .mdb beside it gets null
        // from the mdb reader and then goes to the PDB factory.
        case DebugSymbolsKind.PortableOrCecilOrMdb:
          return CreateManagedMdbSymbolReader(assemblyPath)
                 ?? (IManagedSymbolReader) CreateManagedPdbSymbolReader(assemblyPath);
        case DebugSymbolsKind.Portable:
          return CreateManagedPdbSymbolReader(assemblyPath);
        case DebugSymbolsKind.Mdb:
          return CreateManagedMdbSymbolReader(assemblyPath);
        // None asks for no symbols. Any value not listed here throws.
        case DebugSymbolsKind.None:
          return null;
        default:
          throw new InvalidOperationException("Invalid DebugSymbolsKind");
      }
    }

    public IManagedSymbolReader CreateManagedSymbolReader(Stream stream, DebugSymbolsKind symbolsKind)
    {
      switch (symbolsKind)
      {
        // Same selection as the path overload, with the same stream handed to each reader in turn.
        case DebugSymbolsKind.PortableOrCecilOrMdb:
          return CreateManagedMdbSymbolReader(stream) ?? (IManagedSymbolReader) CreateManagedPdbSymbolReader(stream);
        case DebugSymbolsKind.Portable:
          return CreateManagedPdbSymbolReader(stream);
        case DebugSymbolsKind.Mdb:
          return CreateManagedMdbSymbolReader(stream);
        case DebugSymbolsKind.None:
          return null;
        default:
          throw new InvalidOperationException("Invalid DebugSymbolsKind");
      }
    }

    [CanBeNull]
    public ManagedMdbSymbolReader CreateManagedMdbSymbolReader([NotNull] Stream stream)
    {
      try
      {
        // Any exception while parsing or wrapping is caught below, logged as a warning and turned
        // into null.
        var symbolFile = MonoSymbolFile.ReadSymbolFile(stream);
        var reader = new ManagedMdbSymbolReader(symbolFile);
        myLogger.Verbose("The reader is successfully created for stream");
        return reader;
      }
      catch (Exception ex)
      {
        myLogger.Warn(ex, ExceptionOrigin.External, $"Failed to read debug info from binary {stream}");
        return null;
      }
    }

    [CanBeNull]
    public ManagedMdbSymbolReader CreateManagedMdbSymbolReader([NotNull] FileSystemPath assemblyPath)
    {
      try
      {
        // Returns null without logging when the path is empty, relative, invalid on this OS or not
        // an existing file.
        if (assemblyPath.IsEmpty || !assemblyPath.IsAbsolute || !assemblyPath.IsValidOnCurrentOS ||
            !assemblyPath.ExistsFile)
          return null;

        // The symbol file is sought beside the assembly with .mdb added as a suffix, e.g. Foo.dll
        // becomes Foo.dll.mdb.
        var mdbPath = assemblyPath.AddSuffix(".mdb");
        if (!mdbPath.ExistsFile)
          return null;

        // The whole file is read into memory and parsed from a MemoryStream, so no file handle is
        // left open on the .mdb.
        var mdbBytes = mdbPath.ReadAllBytes();
        var mdbStream = new MemoryStream(mdbBytes);
        // The stream overload handles its own failures, so reader may be null here and is returned
        // as is.
        var reader = CreateManagedMdbSymbolReader(mdbStream);

        myLogger.Verbose($"The reader is successfully created for {mdbPath}");
        return reader;
      }
      catch (Exception ex)
      {
        myLogger.Warn(ex, ExceptionOrigin.External, $"Failed to read debug info from binary {assemblyPath}");
        return null;
      }
    }

    [CanBeNull]
    public ManagedPdbSymbolReader CreateManagedPdbSymbolReader([NotNull] FileSystemPath assemblyPath)
    {
      // Created on first use, and the stream overload shares the same instance.
      if (myPdbSymbolReaderFactory == null)
        myPdbSymbolReaderFactory = new ManagedPdbSymbolReaderFactory();

      // Asks the inner factory for PdbOnly and casts the result, so that result must be null or a
      // ManagedPdbSymbolReader.
      return (ManagedPdbSymbolReader) myPdbSymbolReaderFactory.CreateManagedSymbolReader(assemblyPath,
        DebugSymbolsKind.PdbOnly);
    }

    [CanBeNull]
    public ManagedPdbSymbolReader CreateManagedPdbSymbolReader([NotNull] Stream stream)
    {
      if (myPdbSymbolReaderFactory == null)
        myPdbSymbolReaderFactory = new ManagedPdbSymbolReaderFactory();

      // Same PdbOnly request and cast as the path overload, applied to the stream.
      return (ManagedPdbSymbolReader) myPdbSymbolReaderFactory.CreateManagedSymbolReader(stream,
        DebugSymbolsKind.PdbOnly);
    }
  }
}
