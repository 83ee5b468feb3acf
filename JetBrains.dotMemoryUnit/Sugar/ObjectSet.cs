/*
 * Wraps a chain of queries that picks a set of live objects. The chain is evaluated only once, on
 * the first read of the count, size or text, and that result is kept.
 */
using System;

namespace JetBrains.dotMemoryUnit.Sugar
{
    [Serializable]
    public class ObjectSet
    {
        private readonly Client.Interface.Query[] myExpressions;

        private MemoryInfo? myResult;

        internal ObjectSet(params Client.Interface.Query[] expressions)
        {
            myExpressions = expressions;
        }

        private MemoryInfo Result
        {
            get
            {
                // myResult is a nullable struct, so HasValue shows whether evaluation has already
                // run. Every later read reuses the stored MemoryInfo instead of evaluating the
                // queries again.
                if (!myResult.HasValue)
                    myResult = Client.DotMemoryUnitProxy.EvaluateObjectSet(myExpressions);

                return myResult.Value;
            }
        }

        public int ObjectsCount => Result.ObjectsCount;

        public long SizeInBytes => Result.SizeInBytes;

        internal Client.Interface.Query[] Expressions => myExpressions;

        public override string ToString()
        {
            return Result.ToString();
        }
    }
}
