/*
 * Carries the Breakpoint that an event concerns to the handlers that receive it.
 */
using System;
using System.Net.NetworkInformation;

namespace Mono.Debugging.Client.Events
{
    public class BreakpointEventArgs : EventArgs
    {
        public BreakpointEventArgs(Breakpoint bp)
        {
            Breakpoint = bp;
        }

        public Breakpoint Breakpoint { get;  }
    }
}
