namespace Mono.Debugging.Client
{
    /// <summary>
    /// A debuggee thread as the session saw it when raising an event.
    /// </summary>
    public class ThreadInfo
    {
        public ThreadInfo(long id, string name)
        {
            Id = id;
            Name = name;
        }

        public long Id { get; }
        public string Name { get; }
    }

    /// <summary>
    /// The stack of a stopped thread, innermost frame first.
    /// </summary>
    public class Backtrace
    {
        public Backtrace(SourceLocation[] frames)
        {
            Frames = frames;
        }

        public SourceLocation[] Frames { get; }
    }

    public class ProcessInfo
    {
        public ProcessInfo(long id, string name)
        {
            Id = id;
            Name = name;
        }

        public long Id { get; }
        public string Name { get; }
    }
}
