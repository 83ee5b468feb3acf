/*
 * Carries the BreakEvent that an event concerns to the handlers that receive it.
 */
using System;
using System.Net.NetworkInformation;

namespace Mono.Debugging.Client.Events
{
    public class BreakEventArgs : EventArgs
    {
        public BreakEventArgs(BreakEvent be)
        {
            BreakEvent = be;
        }
        
        public BreakEvent BreakEvent { get; }
    }
}
