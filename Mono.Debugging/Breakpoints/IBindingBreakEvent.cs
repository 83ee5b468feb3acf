using JetBrains.Annotations;

namespace Mono.Debugging.Client.Breakpoints
{
    /// <summary>
    /// A break event bound in one module of the debuggee.
    /// </summary>
    public interface IBindingBreakEvent<TModule>
    {
        [CanBeNull] IDebuggerBreakEvent DebuggerBreakEvent { get; }
        bool Enabled { get; set; }
        bool Equals(IBindingBreakEvent<TModule> bindingBreakEvent);
        bool ModuleEquals(TModule module);
    }
}
