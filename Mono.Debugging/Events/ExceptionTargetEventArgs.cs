/*
 * Adds two exception flags to a target event; the event type still goes to the base constructor.
 */
namespace Mono.Debugging.Client.Events
{
    public class ExceptionTargetEventArgs : TargetEventArgs
    {
        public bool UserUnhandled { get; }
        
        public bool InMyCode { get; }
        
        public ExceptionTargetEventArgs(TargetEventType type, bool userUnhandled, bool inMyCode) : base(type)
        {
            UserUnhandled = userUnhandled;
            InMyCode = inMyCode;
        }
    }
}
