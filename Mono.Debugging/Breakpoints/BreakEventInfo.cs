using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;

namespace Mono.Debugging.Client.Breakpoints
{
    /// <summary>
    /// A break event with its status and its bindings; callers hold the manager's lock.
    /// </summary>
    public class BreakEventInfo<TModule>
    {
        private readonly IDebuggerSessionInternal mySession;
        private readonly List<IBindingBreakEvent<TModule>> myBindingBreakEvents = new List<IBindingBreakEvent<TModule>>();

        public BreakEventInfo([NotNull] IDebuggerSessionInternal session, [NotNull] BreakEvent breakEvent)
        {
            mySession = session;
            BreakEvent = breakEvent;
        }

        [NotNull] public BreakEvent BreakEvent { get; }
        public BreakEventStatus Status { get; private set; }
        [CanBeNull] public string StatusMessage { get; private set; }

        [NotNull] public IBindingBreakEvent<TModule>[] BindingBreakEvents => myBindingBreakEvents.ToArray();

        public event Action<BreakEvent, BreakEventStatus, string> StatusChanged;

        public void SetStatus(BreakEventStatus status, [CanBeNull] string message)
        {
            if (Status == status && StatusMessage == message)
                return;
            Status = status;
            StatusMessage = message;
            StatusChanged?.Invoke(BreakEvent, status, message);
        }

        /// <summary>
        /// False when an equal binding is already held; a new binding follows the event's Enabled.
        /// </summary>
        public bool AddBindingBreakEvent([NotNull] IBindingBreakEvent<TModule> bindingBreakEvent)
        {
            if (myBindingBreakEvents.Any(x => x.Equals(bindingBreakEvent)))
                return false;
            bindingBreakEvent.Enabled = BreakEvent.Enabled;
            myBindingBreakEvents.Add(bindingBreakEvent);
            return true;
        }

        public void SetForAllBindingBreakEvents(bool enabled)
        {
            foreach (var bindingBreakEvent in myBindingBreakEvents)
            {
                try
                {
                    bindingBreakEvent.Enabled = enabled;
                }
                catch (Exception e)
                {
                    mySession.HandleException(e);
                }
            }
        }

        /// <summary>
        /// Drops the bindings of an unloaded module; the debugger has already dropped its side.
        /// </summary>
        public void RemoveAllBindingBreakEventsAt([NotNull] Func<IBindingBreakEvent<TModule>, bool> predicate)
        {
            myBindingBreakEvents.RemoveAll(x => predicate(x));
        }
    }
}
