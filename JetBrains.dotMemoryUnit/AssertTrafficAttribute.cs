/*
 * Declares allocation limits on a test method, optionally narrowed to certain types, interfaces or
 * namespaces. Setting any filter rebuilds one query from every filter set so far, so the order of
 * setting does not matter. Only the two limits and the built query are data-contract members. For
 * that reason the Namespaces, TypeNames and InterfaceNames getters read from the query, not from
 * the raw arrays. CreateQuery then narrows a traffic range between two snapshot ids by that query.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using JetBrains.dotMemoryUnit.Client.Interface;
using JetBrains.dotMemoryUnit.Properties;

#endregion

namespace JetBrains.dotMemoryUnit
{
  /// <summary>
  /// AllowMultiple lets one method carry several separate limits.
  /// </summary>
  [AttributeUsage(AttributeTargets.Method, AllowMultiple = true, Inherited = true)]
  [DataContract(Name = "AssertTrafficAttribute")]
  public class AssertTrafficAttribute : Attribute
  {
    [DataMember(Name = "AllocatedSizeInBytes")]
    private long? myAllocatedSizeInBytes;

    [DataMember(Name = "AllocatedObjectCount")]
    private int? myAllocatedObjectCount;

    [DataMember(Name = "TrafficQuery")]
    private Query myTrafficQuery;

    /// <summary>
    /// These arrays are not data members, so they are null after deserialization and only the built
    /// query keeps their content.
    /// </summary>
    private string[] myNamespaces;
    private Type[] myTypes;
    private Type[] myInterfaces;


    /// <summary>
    /// At least one limit must be set, and each limit that is set must be non-negative. For
    /// example, an object count of 0 alone is valid, while a size of -1 is not.
    /// </summary>
    public bool Valid =>
        (myAllocatedObjectCount.HasValue || myAllocatedSizeInBytes.HasValue) &&
        (!myAllocatedObjectCount.HasValue || myAllocatedObjectCount.Value >= 0) &&
        (!myAllocatedSizeInBytes.HasValue || myAllocatedSizeInBytes.Value >= 0);

    /// <summary>
    /// An unset limit reads as Int64.MinValue. Valid is what tells a set limit from an unset one.
    /// </summary>
    public long AllocatedSizeInBytes { get { return myAllocatedSizeInBytes ?? Int64.MinValue; } set { myAllocatedSizeInBytes = value; } }

    public int AllocatedObjectsCount { get { return myAllocatedObjectCount ?? Int32.MinValue; } set { myAllocatedObjectCount = value; } }

    public Type[] Types {
      get { return myTypes; }
      set {
        if (value == null) throw new ArgumentNullException();
        if (value.Length == 0) throw new ArgumentException();
        myTypes = value;
        myTrafficQuery = ReCreateQuery();
      }
    }

    public Type[] Interfaces {
      get { return myInterfaces; }
      set {
        if (value == null) throw new ArgumentNullException();
        if (value.Length == 0) throw new ArgumentException();
        myInterfaces = value;
        myTrafficQuery = ReCreateQuery();
      }
    }

    public string[] Namespaces {
      get { return GetQueryArguments(type => type == ExpressionType.Namespace); }
      set {
        // An empty array or any null or empty namespace is rejected before the query is rebuilt.
        if (value.Length == 0)
          throw new ArgumentException(Resources.AssertTraffic_Attribute_EmptyNamespacesArray);

        if (value.Any(string.IsNullOrEmpty))
          throw new ArgumentException(Resources.AssertTraffic_Attribute_EmptyNamespaceString);

        myNamespaces = value;
        myTrafficQuery = ReCreateQuery();
      }
    }

    public string[] TypeNames {
      get { return GetQueryArguments(type => type == ExpressionType.Type || type == ExpressionType.OpenGenericType); }
    }

    public string[] InterfaceNames {
      get { return GetQueryArguments(type => type == ExpressionType.Interface || type == ExpressionType.OpenGenericInterface); }
    }

    /// <summary>
    /// If the query is a Union, takes the first member whose expression type matches, casting every
    /// member to QueryExpression. A single query is tested on its own. Returns null when no filter
    /// is set, nothing matches, or the argument is not a string array.
    /// </summary>
    private string[] GetQueryArguments(Predicate<ExpressionType> predicate) {
      if (myTrafficQuery == null)
        return null;

      var union = myTrafficQuery as Union;
      var expression = union != null
          ? union.Queries.Cast<QueryExpression>().FirstOrDefault(x => predicate(x.ExpressionType))
          : predicate(((QueryExpression)myTrafficQuery).ExpressionType)
              ? (QueryExpression)myTrafficQuery
              : null;
      return expression?.Argument as string[];
    }

    /// <summary>
    /// Adds types, then interfaces, then namespaces. No filter gives null, one filter is returned
    /// as is, and two or more are joined by Union.Create.
    /// </summary>
    private Query ReCreateQuery() {
      var queries = new List<Query>();

      if (myTypes != null)
        queries.Add(TrafficProperty.Instance.Type.Is(myTypes));
      if (myInterfaces != null)
        queries.Add(TrafficProperty.Instance.Interface.Is(myInterfaces));
      if (myNamespaces != null)
        queries.Add(TrafficProperty.Instance.Namespace.Like(myNamespaces));

      switch (queries.Count) {
        case 0:
          return null;
        case 1:
          return queries[0];
        default:
          return Union.Create(queries);
      }
    }

    public Traffic CreateQuery(int from, int to) {
      var traffic = QueryBuilder.CreateTrafficQuery(from, to);
      // Without a filter, the plain traffic range is returned.
      return myTrafficQuery != null ? traffic.Where(_ => myTrafficQuery) : traffic;
    }
  }
}
