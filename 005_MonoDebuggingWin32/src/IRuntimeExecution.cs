/*
 * Contract exposing one read-only boolean flag for implementers to report.
 */
namespace Mono.Debugging.Win32
{
  public interface IRuntimeExecution
  {
    bool IsExecuteAsIs { get; }
  }
}
