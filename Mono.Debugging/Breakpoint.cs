using JetBrains.Util;

namespace Mono.Debugging.Client
{
    /// <summary>
    /// A breakpoint at a 1-based line and column of a source file.
    /// </summary>
    public class Breakpoint : BreakEvent
    {
        public Breakpoint(FileSystemPath fileName, int line, int column, bool isSolutionFile)
        {
            FileName = fileName;
            Line = line;
            Column = column;
            IsSolutionFile = isSolutionFile;
        }

        public FileSystemPath FileName { get; }
        public int Line { get; }
        public int Column { get; }
        public bool IsSolutionFile { get; }

        public override string ToString()
        {
            return string.Format("{0}:{1}:{2}", FileName, Line, Column);
        }
    }

    /// <summary>
    /// A one-shot breakpoint for running to the cursor.
    /// </summary>
    public class RunToCursorBreakpoint : Breakpoint
    {
        public RunToCursorBreakpoint(FileSystemPath fileName, int line, int column) : base(fileName, line, column, false)
        {
        }
    }
}
