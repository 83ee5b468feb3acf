/*
 * Whether a break event is bound in the debuggee yet.
 */
namespace Mono.Debugging.Client
{
    public enum BreakEventStatus
    {
        NotBound,
        Bound
    }
}
