/*
 * Exposes a PDB local variable's name and IL slot index through IManagedLocalVariable.
 */
using JetBrains.Annotations;
using JetBrains.Metadata.Debug;

namespace Mono.Debugging.Client.ManagedSymbols.PdbSymbols
{
  public class ManagedPdbLocalVariable : IManagedLocalVariable
  {
    private readonly DebugLocalVariable myLocalVariable;

    public ManagedPdbLocalVariable([NotNull] DebugLocalVariable variable)
    {
      myLocalVariable = variable;
    }

    public string Name    => myLocalVariable.Name;
    public int    IlIndex => myLocalVariable.IlIndex;
  }
}
