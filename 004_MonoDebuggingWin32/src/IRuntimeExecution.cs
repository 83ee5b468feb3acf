/*
 * Exposes the single read-only flag IsExecuteAsIs.
 */
namespace Mono.Debugging.Win32
{
  public interface IRuntimeExecution
  {
    bool IsExecuteAsIs { get; }
  }
}
