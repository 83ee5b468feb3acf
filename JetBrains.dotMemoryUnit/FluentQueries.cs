/*
 * Extension methods that narrow an object set or allocation traffic by adding query expressions.
 * Each call builds a new ObjectSet or Traffic whose array holds the existing expressions followed
 * by the new ones, so filters can be chained.
 */
using System;
using JetBrains.dotMemoryUnit.Client.Interface;
using JetBrains.dotMemoryUnit.Properties;
using JetBrains.dotMemoryUnit.Sugar;

namespace JetBrains.dotMemoryUnit
{
    public static class FluentQueries
    {
        public static ObjectSet GetObjects(this ObjectSet objectSet, Func<ObjectProperty, Query> query)
        {
            // QueryBuilder turns the lambda into an ObjectSetQuery, which the overload below then
            // appends.
            return GetObjects(objectSet, QueryBuilder.GetObjects(query));
        }

        public static ObjectSet GetObjects(this ObjectSet objectSet, ObjectSetQuery objectSetQuery)
        {
            return new ObjectSet(Util.Array.CreateNew(objectSet.Expressions, objectSetQuery.Expressions));
        }

        public static ObjectSet GetExclusivelyRetainedObjects(this ObjectSet objectSet)
        {
            // Appends a marker expression with no operand and no operation, typed
            // RetainedObjectSet, to move the set to the objects only it retains.
            return new ObjectSet(Util.Array.CreateNew<Query>(objectSet.Expressions,
                new QueryExpression(null, Operation.None, ExpressionType.RetainedObjectSet)));
        }

        public static Traffic Where(this Traffic traffic, Func<TrafficProperty, Query> query)
        {
            // The lambda receives the shared TrafficProperty.Instance, and the query it returns is
            // appended as one expression.
            return new Traffic(Util.Array.CreateNew(traffic.Expressions, query(TrafficProperty.Instance)));
        }

        public static Traffic Where(this Traffic traffic, TrafficQuery predicate)
        {
            return new Traffic(Util.Array.CreateNew(traffic.Expressions, predicate.Expressions));
        }
    }
}
