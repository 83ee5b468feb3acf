/*
 * Carries the Catchpoint that an event concerns to the handlers that receive it.
 */
using System;
using System.Net.NetworkInformation;

namespace Mono.Debugging.Client.Events
{
    public class CatchpointEventArgs : EventArgs
    {
        public CatchpointEventArgs(Catchpoint cp)
        {
            Catchpoint = cp;
        }

        public Catchpoint Catchpoint { get; }
    }
}
