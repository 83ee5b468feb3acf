/*
 * Identifies by numeric id the thread an event concerns.
 */
using System;
using System.Net.NetworkInformation;

namespace Mono.Debugging.Client.Events
{
    public class ThreadEventArgs : EventArgs
    {
        public int ThreadId { get; }

        public ThreadEventArgs(int threadId)
        {
            ThreadId = threadId;
        }
    }
}
