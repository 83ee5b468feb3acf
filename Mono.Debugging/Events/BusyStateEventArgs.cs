/*
 * Reports busy state and its description; only this assembly can set them.
 */
using System;

namespace Mono.Debugging.Client.Events
{
    public class BusyStateEventArgs : EventArgs
    {
        public bool IsBusy { get; internal set; }
        public string Description { get; internal set; }
    }
}
