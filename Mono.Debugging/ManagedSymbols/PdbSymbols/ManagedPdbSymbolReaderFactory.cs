/*
 * Creates PDB-backed symbol readers, either for an assembly on disk or for a PDB held in a stream.
 * Both paths accept only the None and PdbOnly symbol kinds and return null for others. Every
 * failure, from an unusable path to a missing PDB to an exception while parsing, ends as a null
 * reader plus a log entry, so callers only need to check for null. For an assembly path the PDB is
 * found by ResolvePdb before it is parsed in full.
 */
using System;
using System.IO;
using JetBrains.Annotations;
using JetBrains.Metadata.Debug;
using JetBrains.Metadata.Debug.Pdb;
using JetBrains.Metadata.Utils.PE.Directories;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace Mono.Debugging.Client.ManagedSymbols.PdbSymbols
{
  [UsedImplicitly]
  public class ManagedPdbSymbolReaderFactory : IManagedSymbolReaderFactory
  {
    private readonly ILogger myLogger = Logger.GetLogger<ManagedPdbSymbolReaderFactory>();

    public IManagedSymbolReader CreateManagedSymbolReader(FileSystemPath assemblyPath, DebugSymbolsKind symbolsKind)
    {
      // Any other symbols kind is left for some other factory, signalled by returning null.
      if (symbolsKind is not (DebugSymbolsKind.None or DebugSymbolsKind.PdbOnly))
        return null;
      
      try
      {
        // Empty, relative, OS-invalid or missing assembly paths return null before any file is
        // read.
        if (assemblyPath.IsEmpty || !assemblyPath.IsAbsolute || !assemblyPath.IsValidOnCurrentOS || !assemblyPath.ExistsFile)
          return null;

        var pdb = ResolvePdb(assemblyPath);
        // ResolvePdb returns an empty path when nothing is found, which fails this existence
        // check.
        if (!pdb.ExistsFile) return null;

        var parsedPdb = PdbReader.ReadPdb(pdb, PdbParseLevel.Full);
        // A parse that yields no debug data gives a null reader, logged below as a failure.
        var managedPdbSymbolReader = parsedPdb?.DebugData == null ? null : new ManagedPdbSymbolReader(parsedPdb.DebugData, DebugDataOrigin.PDB);
        myLogger.Verbose(managedPdbSymbolReader != null ? $"The reader is successfully created for {pdb}" : $"Could not create reader for {pdb}");
        return managedPdbSymbolReader;
      }
      catch (Exception e)
      {
        // Only the exception message is logged, as a warning; the caller gets null.
        myLogger.Warn(e.Message);
        return null;
      }
    }

    public IManagedSymbolReader CreateManagedSymbolReader(Stream stream, DebugSymbolsKind symbolsKind)
    {
      if (symbolsKind is not (DebugSymbolsKind.None or DebugSymbolsKind.PdbOnly))
        return null;

      try
      {
        // Now we have no assemblyPath so use a random key (NOTE: if we open a same Stream twice all the data would be fetched twice as well)
        var debugData = PdbReader.ReadPdb(stream, Guid.NewGuid().ToString());

        // Null here means the stream did not yield debug data.
        if (debugData == null)
        {
          myLogger.Verbose("Could not create reader for Stream");
          return null;
        }

        var managedPdbSymbolReader = new ManagedPdbSymbolReader(debugData, DebugDataOrigin.PDB);

        myLogger.Verbose("The reader is successfully created for Stream");
        return managedPdbSymbolReader;
      }
      catch (Exception e)
      {
        // Stream failures are logged as errors with the full exception, unlike path failures.
        myLogger.Error("Failed to ReadPdb from stream", e);
        return null;
      }
    }
    
    /// <summary>
    /// Returns the PDB to read for an assembly, or FileSystemPath.Empty. A sibling file wins first:
    /// C:\app\Foo.dll gives C:\app\Foo.pdb. Otherwise each debug-info record in the binary that
    /// names a PDB file is tried in order, and the first one that exists is returned.
    /// </summary>
    private FileSystemPath ResolvePdb(FileSystemPath assemblyPath)
    {
      var pdb = assemblyPath.ChangeExtension("pdb");
      if (pdb.ExistsFile) return pdb;

      try
      {
        var infos = PdbUtils.GetDebugInfosThrow(assemblyPath);
        foreach (var di in infos)
        {
          if (di.PdbFile == null) continue;

          pdb = FileSystemPath.TryParse(di.PdbFile, FileSystemPathInternStrategy.INTERN);
          if (pdb.IsEmpty) continue;

          // A relative name is taken from the assembly's folder: sym\Foo.pdb for C:\app\Foo.dll
          // gives C:\app\sym\Foo.pdb.
          if (!pdb.IsAbsolute)
            pdb = pdb.MakeAbsoluteBasedOn(assemblyPath.Directory);

          if (pdb.ExistsFile)
            return pdb;
        }
      }
      catch (Exception ex)
      {
        // A binary whose debug info cannot be read is logged and treated as having no PDB.
        myLogger.Warn(ex, ExceptionOrigin.CommercialInternalError, $"Failed to read debug info from binary {assemblyPath}");
      }

      return FileSystemPath.Empty;
    }
  }
}
