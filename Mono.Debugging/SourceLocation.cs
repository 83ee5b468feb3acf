/*
 * An immutable file, line and column triple that a backtrace uses for each frame.
 */
using JetBrains.Util;

namespace Mono.Debugging.Client
{
    public class SourceLocation
    {
        public SourceLocation(FileSystemPath fileName, int line, int column)
        {
            FileName = fileName;
            Line = line;
            Column = column;
        }

        public FileSystemPath FileName { get; }
        public int Line { get; }
        public int Column { get; }

        public override string ToString()
        {
            // The column is left out of the text, so two locations on the same line print alike,
            // e.g. "Hello.cs:15".
            return string.Format("{0}:{1}", FileName, Line);
        }
    }
}
