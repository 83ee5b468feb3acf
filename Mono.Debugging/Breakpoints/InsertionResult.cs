using JetBrains.Annotations;

namespace Mono.Debugging.Client.Breakpoints
{
    /// <summary>
    /// Either a binding or the reason no binding was made.
    /// </summary>
    public class InsertionResult<TModule>
    {
        public InsertionResult([NotNull] IBindingBreakEvent<TModule> bindingBreakEvent)
        {
            BindingBreakEvent = bindingBreakEvent;
        }

        public InsertionResult([NotNull] string message)
        {
            Message = message;
        }

        [CanBeNull] public IBindingBreakEvent<TModule> BindingBreakEvent { get; }
        [CanBeNull] public string Message { get; }
    }
}
