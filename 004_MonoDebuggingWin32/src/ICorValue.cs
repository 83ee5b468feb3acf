/*
 * Exposes the native debugger value behind an object; it may be null.
 */
using JetBrains.Annotations;
using JetBrains.Debugger.CorApi.ComInterop;

namespace Mono.Debugging.Win32
{
  public interface ICorValue
  {
    [CanBeNull]
    ICorDebugValue Value { get; }
  }
}
