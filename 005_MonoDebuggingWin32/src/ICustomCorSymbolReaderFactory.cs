/*
 * Contract for building an ISymbolReader for an assembly found by file-system path.
 */
using System.Diagnostics.SymbolStore;
using JetBrains.Util;

namespace Mono.Debugging.Win32
{
  public interface ICustomCorSymbolReaderFactory
  {
    ISymbolReader CreateCustomSymbolReader(FileSystemPath assemblyInfo);
  }
}
