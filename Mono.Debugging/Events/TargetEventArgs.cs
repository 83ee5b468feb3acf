/*
 * Describes a debuggee event whose type is fixed at construction, with other details filled in
 * afterwards.
 */
using System;

namespace Mono.Debugging.Client.Events
{
    public class TargetEventArgs : EventArgs
    {
        public TargetEventArgs(TargetEventType type)
        {
            Type = type;
        }

        public TargetEventType Type { get; set; }
        public Backtrace Backtrace { get; set; }
        public ThreadInfo Thread { get; set; }
        public ProcessInfo Process { get; set; }
        /// <summary>
        /// Defaults to false and ExitCode to null unless whoever raises the event sets them.
        /// </summary>
        public bool IsStopEvent { get; set; }
        public BreakEvent BreakEvent { get; set; }
        public int? ExitCode { get; set; }
    }
}
