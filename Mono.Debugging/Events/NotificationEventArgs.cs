/*
 * Holds a notification message with its type and subject, set by constructor or from inside this
 * assembly.
 */
using System;
using System.Net.NetworkInformation;

namespace Mono.Debugging.Client.Events
{
    public class NotificationEventArgs : EventArgs
    {
        /// <summary>
        /// Leaves Message null and Type and Subject at their enum defaults until internal code sets
        /// them.
        /// </summary>
        public NotificationEventArgs()
        {
        }

        public NotificationEventArgs(string message, NotificationType type, NotificationSubject subject = NotificationSubject.Default)
        {
            Message = message;
            Type    = type;
            Subject = subject;
        }

        public string               Message { get;  internal set; }
        public NotificationType     Type    { get;  internal set; }
        public NotificationSubject  Subject { get; internal set; }
    }
}
