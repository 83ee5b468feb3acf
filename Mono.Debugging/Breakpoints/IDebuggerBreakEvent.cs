using System.Collections.Generic;

namespace Mono.Debugging.Client.Breakpoints
{
    /// <summary>
    /// The debugger's own object for a bound break event, equal when the wrapped objects are.
    /// </summary>
    public interface IDebuggerBreakEvent
    {
    }

    public sealed class DebuggerBreakEvent<T> : IDebuggerBreakEvent
    {
        public DebuggerBreakEvent(T value)
        {
            Value = value;
        }

        public T Value { get; }

        public override bool Equals(object obj)
        {
            return obj is DebuggerBreakEvent<T> other && EqualityComparer<T>.Default.Equals(Value, other.Value);
        }

        public override int GetHashCode()
        {
            return EqualityComparer<T>.Default.GetHashCode(Value);
        }
    }
}
