namespace Mono.Debugging.Client
{
  /// <summary>
  /// Which symbol files a symbol reader factory reads.
  /// </summary>
  public enum DebugSymbolsKind
  {
    None,
    /// <summary>Symbol files (.pdb) beside the assembly or named in its debug directory.</summary>
    PdbOnly,
    /// <summary>Portable PDB files.</summary>
    Portable,
    PortablePdb = Portable,
    /// <summary>Mono's .mdb files.</summary>
    Mdb,
    /// <summary>The .mdb file where there is one, else the portable PDB.</summary>
    PortableOrCecilOrMdb
  }
}

namespace Mono.Debugging.Client.ManagedSymbols
{
  /// <summary>
  /// Where a symbol document's data was read from.
  /// </summary>
  public enum DebugDataOrigin
  {
    PDB,
    MDB
  }
}
