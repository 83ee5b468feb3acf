using System;
using System.Linq;
using JetBrains.Annotations;
using Mono.Debugging.Client.ManagedSymbols;

namespace Mono.Debugging.Util
{
    public static class ManagedSymbolDocumentUtil
    {
        /// <summary>
        /// The method with a visible sequence point on the line, and its points at the best start
        /// there: one holding the column if any, else the first on the line. Null when the line has
        /// no code.
        /// </summary>
        [CanBeNull]
        public static Tuple<IManagedSymbolMethod, IManagedSequencePoint[]> ResolveBestMethodAndSequencePoints([NotNull] this IManagedSymbolDocument document, int line, int column)
        {
            var candidates = document.Methods
                .SelectMany(method => method.SequencePoints
                    .Where(sp => !sp.IsHidden && sp.StartLine <= line && line <= sp.EndLine && (sp.Document == null || sp.Document.URL == document.URL))
                    .Select(sp => Tuple.Create(method, sp)))
                .ToArray();
            if (candidates.Length == 0)
                return null;

            var startingOnLine = candidates.Where(x => x.Item2.StartLine == line).ToArray();
            if (startingOnLine.Length != 0)
                candidates = startingOnLine;

            var best = candidates
                .OrderBy(x => Contains(x.Item2, line, column) ? 0 : 1)
                .ThenBy(x => x.Item2.StartLine)
                .ThenBy(x => x.Item2.StartColumn)
                .First();
            var points = candidates
                .Where(x => x.Item1.Token == best.Item1.Token && x.Item2.StartLine == best.Item2.StartLine && x.Item2.StartColumn == best.Item2.StartColumn)
                .Select(x => x.Item2)
                .ToArray();
            return Tuple.Create(best.Item1, points);
        }

        private static bool Contains(IManagedSequencePoint sp, int line, int column)
        {
            return (sp.StartLine < line || sp.StartColumn <= column) && (line < sp.EndLine || column <= sp.EndColumn);
        }

        /// <summary>
        /// A document whose source file is not on this machine, such as library code built elsewhere.
        /// </summary>
        public static bool IsInternal([NotNull] this IManagedSymbolDocument document)
        {
            return document.URL == null || !document.URL.ExistsFile;
        }
    }
}
