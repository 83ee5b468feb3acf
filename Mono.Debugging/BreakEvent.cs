/*
 * Holds the enabled flag shared by all break events; Enable and Disable are shorthands for setting
 * it.
 */
using System;

namespace Mono.Debugging.Client
{
    /// <summary>
    /// Base of breakpoints and catchpoints; EnableStatusChanged fires when Enabled changes.
    /// </summary>
    public abstract class BreakEvent
    {
        private bool myEnabled = true;

        public bool Enabled
        {
            get { return myEnabled; }
            set
            {
                // Setting the same value returns early, so subscribers hear only real changes.
                if (myEnabled == value)
                    return;
                myEnabled = value;
                EnableStatusChanged?.Invoke(value);
            }
        }

        public event Action<bool> EnableStatusChanged;

        public void Enable()
        {
            Enabled = true;
        }

        public void Disable()
        {
            Enabled = false;
        }
    }
}
