/*
 * An immutable per-type memory record. It takes the object count and size in bytes from its
 * MemoryInfo and pairs them with the type's name and Type.
 */
#region

using System;
using System.Collections.Generic;
using JetBrains.dotMemoryUnit.Util;

#endregion

namespace JetBrains.dotMemoryUnit
{
  public struct TypeMemoryInfo
  {
    private readonly MemoryInfo myMemoryInfo;
    private readonly string myTypeFullyQualifiedName;
    private readonly Type myType;

    internal TypeMemoryInfo(MemoryInfo memoryInfo, string typeFullyQualifiedName, Type type) : this()
    {
      myMemoryInfo = memoryInfo;
      myTypeFullyQualifiedName = typeFullyQualifiedName;
      myType = type;
    }


    public long ObjectsCount => myMemoryInfo.ObjectsCount;

    public long SizeInBytes => myMemoryInfo.SizeInBytes;

    public string TypeFullyQualifiedName => myTypeFullyQualifiedName;

    public Type Type => myType;

    /// <summary>
    /// The count and size part of the text comes from MemoryInfo's own ToString.
    /// </summary>
    public override string ToString() => $"TypeFqn: {TypeFullyQualifiedName}; {myMemoryInfo}";

    /// <summary>
    /// Passes the count and the sequence straight to the generic base, typed for this struct.
    /// </summary>
    internal class ChunkArray : ChunkArray<TypeMemoryInfo>
    {
      public ChunkArray(int count, IEnumerable<TypeMemoryInfo> enumerable)
        : base(count, enumerable)
      {
      }
    }
  }
}
