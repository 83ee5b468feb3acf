// Replacement for the vendor's FileSystemPath (namespace JetBrains.Util): an immutable file-system path with
// the members the debugger libraries call. Paths compare ordinally on Linux and ignoring case elsewhere.
using System;
using System.IO;

namespace JetBrains.Util
{
  /// <summary>
  /// How a parsed path string is kept: INTERN puts it in the string intern pool, LOCAL keeps it as parsed.
  /// </summary>
  public enum FileSystemPathInternStrategy
  {
    INTERN,
    LOCAL
  }

  public sealed class FileSystemPath : IEquatable<FileSystemPath>
  {
    private static readonly StringComparison ourComparison = OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

    public static readonly FileSystemPath Empty = new FileSystemPath("");

    private FileSystemPath(string path)
    {
      FullPath = path;
    }

    public string FullPath { get; }

    public bool IsEmpty => FullPath.Length == 0;

    public bool IsAbsolute => !IsEmpty && Path.IsPathFullyQualified(FullPath);

    public bool IsValidOnCurrentOS => !IsEmpty && FullPath.IndexOfAny(Path.GetInvalidPathChars()) < 0;

    public bool ExistsFile => !IsEmpty && File.Exists(FullPath);

    public FileSystemPath Directory => IsEmpty ? Empty : TryParse(Path.GetDirectoryName(FullPath), FileSystemPathInternStrategy.LOCAL);

    /// <summary>
    /// Null, empty or blank strings and strings with characters no path may hold give Empty; a trailing
    /// separator is dropped unless it is the root.
    /// </summary>
    public static FileSystemPath TryParse(string path, FileSystemPathInternStrategy strategy)
    {
      if (string.IsNullOrWhiteSpace(path) || path.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
        return Empty;
      var trimmed = Path.TrimEndingDirectorySeparator(path);
      return new FileSystemPath(strategy == FileSystemPathInternStrategy.INTERN ? string.Intern(trimmed) : trimmed);
    }

    /// <param name="extension">The new extension, with or without its leading dot.</param>
    public FileSystemPath ChangeExtension(string extension) => IsEmpty ? Empty : new FileSystemPath(Path.ChangeExtension(FullPath, extension));

    public FileSystemPath AddSuffix(string suffix) => IsEmpty ? Empty : new FileSystemPath(FullPath + suffix);

    /// <summary>
    /// An absolute path is returned as it is; a relative one is combined with the base and normalized.
    /// </summary>
    public FileSystemPath MakeAbsoluteBasedOn(FileSystemPath basePath)
    {
      if (IsAbsolute) return this;
      return new FileSystemPath(Path.GetFullPath(Path.Combine(basePath.FullPath, FullPath)));
    }

    public byte[] ReadAllBytes() => File.ReadAllBytes(FullPath);

    public bool Equals(FileSystemPath other) => !ReferenceEquals(other, null) && string.Equals(FullPath, other.FullPath, ourComparison);

    public override bool Equals(object obj) => Equals(obj as FileSystemPath);

    public override int GetHashCode() => string.GetHashCode(FullPath, ourComparison);

    public static bool operator ==(FileSystemPath left, FileSystemPath right) => ReferenceEquals(left, null) ? ReferenceEquals(right, null) : left.Equals(right);

    public static bool operator !=(FileSystemPath left, FileSystemPath right) => !(left == right);

    public override string ToString() => FullPath;
  }
}
