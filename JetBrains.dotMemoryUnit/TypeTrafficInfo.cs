/*
 * An immutable per-type record of allocation traffic. It pairs a TrafficInfo, which supplies both
 * the allocated and the collected figures, with the type's name and Type.
 */
#region

using System;
using System.Collections.Generic;
using JetBrains.dotMemoryUnit.Util;

#endregion

namespace JetBrains.dotMemoryUnit
{
  public struct TypeTrafficInfo
  {
    private readonly TrafficInfo myTrafficMemoryInfo;
    private readonly string myTypeFullyQualifiedName;
    private readonly Type myType;

    internal TypeTrafficInfo(TrafficInfo trafficMemoryInfo, string typeFullyQualifiedName, Type type)
      : this()
    {
      myTrafficMemoryInfo = trafficMemoryInfo;
      myTypeFullyQualifiedName = typeFullyQualifiedName;
      myType = type;
    }

    public MemoryInfo AllocatedMemoryInfo => myTrafficMemoryInfo.Allocated;

    public MemoryInfo CollectedMemoryInfo => myTrafficMemoryInfo.Collected;

    public string TypeFullyQualifiedName => myTypeFullyQualifiedName;

    public Type Type => myType;

    /// <summary>
    /// The traffic part of the text comes from TrafficInfo's own ToString.
    /// </summary>
    public override string ToString() => $"TypeFqn: {TypeFullyQualifiedName}; {myTrafficMemoryInfo}";

    /// <summary>
    /// Passes the count and the sequence straight to the generic base, typed for this struct.
    /// </summary>
    internal class ChunkArray : ChunkArray<TypeTrafficInfo>
    {
      public ChunkArray(int count, IEnumerable<TypeTrafficInfo> enumerable)
        : base(count, enumerable)
      {
      }
    }
  }
}
