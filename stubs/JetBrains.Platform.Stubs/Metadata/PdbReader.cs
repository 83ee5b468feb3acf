// Replacement for the vendor's symbol-file reader (namespaces JetBrains.Metadata.Debug.Pdb,
// JetBrains.Metadata.Utils.PE.Directories): opens portable PDBs with System.Reflection.Metadata and reads the
// symbol-file paths recorded in a PE file's debug directory. Parsed files are kept, by key, while in use.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using JetBrains.Metadata.Utils.PE.Directories;
using JetBrains.Util;

namespace JetBrains.Metadata.Debug.Pdb
{
  /// <summary>
  /// How much of a symbol file to read; only the whole file is read here.
  /// </summary>
  public enum PdbParseLevel
  {
    Full
  }

  public class ParsedPdb
  {
    public ParsedPdb(DebugData debugData)
    {
      DebugData = debugData;
    }

    /// <summary>
    /// Null when the file is no portable PDB (e.g. a Windows PDB).
    /// </summary>
    public DebugData DebugData { get; }
  }

  public static class PdbReader
  {
    private static readonly Dictionary<string, WeakReference<DebugData>> ourCache = new Dictionary<string, WeakReference<DebugData>>();

    public static ParsedPdb ReadPdb(FileSystemPath pdbPath, PdbParseLevel level)
    {
      using (var stream = File.OpenRead(pdbPath.FullPath))
        return new ParsedPdb(ReadPdb(stream, pdbPath.FullPath + "|" + File.GetLastWriteTimeUtc(pdbPath.FullPath).Ticks));
    }

    /// <summary>
    /// Reads the stream unless data was read under the same key and is still in use; null when the stream
    /// holds no portable PDB. The stream is seekable and holds the file from its start; it is read from
    /// there, wherever an earlier reader left it.
    /// </summary>
    public static DebugData ReadPdb(Stream stream, string key)
    {
      lock (ourCache)
      {
        if (ourCache.TryGetValue(key, out var cached) && cached.TryGetTarget(out var data))
          return data;
        stream.Position = 0;
        var signature = new byte[4];
        if (stream.Read(signature, 0, 4) != 4 || signature[0] != 'B' || signature[1] != 'S' || signature[2] != 'J' || signature[3] != 'B')
          return null;
        stream.Position = 0;
        data = new DebugData(MetadataReaderProvider.FromPortablePdbStream(stream, MetadataStreamOptions.PrefetchMetadata | MetadataStreamOptions.LeaveOpen));
        foreach (var dead in ourCache.Where(x => !x.Value.TryGetTarget(out _)).Select(x => x.Key).ToArray())
          ourCache.Remove(dead);
        ourCache[key] = new WeakReference<DebugData>(data);
        return data;
      }
    }
  }

  public static class PdbUtils
  {
    /// <summary>
    /// The CodeView records of a PE file's debug directory; throws when the file is no PE file.
    /// </summary>
    public static CodeViewDebugInfo[] GetDebugInfosThrow(FileSystemPath assemblyPath)
    {
      using (var peReader = new PEReader(File.OpenRead(assemblyPath.FullPath)))
        return peReader.ReadDebugDirectory()
          .Where(x => x.Type == DebugDirectoryEntryType.CodeView)
          .Select(x => new CodeViewDebugInfo(peReader.ReadCodeViewDebugDirectoryData(x).Path))
          .ToArray();
    }
  }
}

namespace JetBrains.Metadata.Utils.PE.Directories
{
  public class CodeViewDebugInfo
  {
    public CodeViewDebugInfo(string pdbFile)
    {
      PdbFile = pdbFile;
    }

    /// <summary>
    /// The symbol-file path the compiler recorded, absolute or relative.
    /// </summary>
    public string PdbFile { get; }
  }
}
