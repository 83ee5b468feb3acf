/*
 * Enumerations for the kind of debuggee event, and for notification severity and subject.
 */
namespace Mono.Debugging.Client
{
    public enum TargetEventType
    {
        TargetHitBreakpoint,
        TargetExceptionThrown,
        TargetExited
    }

    public enum NotificationType
    {
        Info,
        Warning,
        Error
    }

    public enum NotificationSubject
    {
        Default
    }
}
