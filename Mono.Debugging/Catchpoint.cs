namespace Mono.Debugging.Client
{
    /// <summary>
    /// Breaks when an exception of the named type is thrown.
    /// </summary>
    public class Catchpoint : BreakEvent
    {
        public Catchpoint(string exceptionName, bool includeSubclasses, bool justMyCode)
        {
            ExceptionName = exceptionName;
            IncludeSubclasses = includeSubclasses;
            JustMyCode = justMyCode;
        }

        public string ExceptionName { get; }
        public bool IncludeSubclasses { get; }
        public bool JustMyCode { get; }

        public override string ToString()
        {
            return ExceptionName;
        }
    }
}
