/*
 * Stand-in for the memory profiler host of JetBrains.dotMemoryUnit (the profiler itself is not rebuilt).
 * It runs inside the test process, switched on from outside the test code by the environment
 * variable DOTMEMORYUNIT_PROFILER_HOST = "MemoryProfilerStandIn.MemoryProfiler, MemoryProfilerStandIn".
 * Each snapshot runs a full GC, then reads the whole managed heap of the process with ClrMD (type,
 * size, references of every object, and the GC roots) and keeps the objects reachable from the
 * roots; the library's query chains are evaluated on those numbered snapshots. An object keeps its
 * identity from one snapshot to the next, however the GC moves it, through a weak handle the
 * stand-in holds on it from the first snapshot that saw it (taken in a region without GC, so that
 * the heap is still as read).
 * What it cannot see: objects allocated and collected between two snapshots (so traffic counts only
 * the objects that survive to the later snapshot, and collected traffic only those of the earlier
 * one), a heap read needing more than NoGCRegionSize bytes of allocation (the snapshot then fails),
 * closed generic types under a type filter, and generic
 * instantiations under an interface filter other than through their generic definition. Its own
 * snapshot data lives on the same heap, so unfiltered sets count it too.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using JetBrains.dotMemoryUnit;
using JetBrains.dotMemoryUnit.Client;
using JetBrains.dotMemoryUnit.Client.Interface;
using Microsoft.Diagnostics.Runtime;

namespace MemoryProfilerStandIn
{
  public class MemoryProfiler : IMemoryProfilerHost
  {
    private const long NoGCRegionSize = 200_000_000;
    private readonly List<HeapSnapshot> mySnapshots = new List<HeapSnapshot>();

    /// <summary>
    /// A weak handle on each object seen so far; its index is the object's id.
    /// </summary>
    private readonly List<GCHandle> myTracked = new List<GCHandle>();

    public int GetSnapshot()
    {
      GC.Collect();
      // No collection may run from the heap's dump until every object found in it is tracked.
      if (!GC.TryStartNoGCRegion(NoGCRegionSize))
        throw new InvalidOperationException("The runtime refused a region without collections");
      try
      {
        using (var target = DataTarget.CreateSnapshotAndAttach(Environment.ProcessId))
        using (var runtime = target.ClrVersions[0].CreateRuntime(Path.Combine(RuntimeEnvironment.GetRuntimeDirectory(), "libmscordaccore.so"), true))
        {
          var snapshot = new HeapSnapshot(runtime.Heap);
          if (GCSettings.LatencyMode != GCLatencyMode.NoGCRegion)
            throw new InvalidOperationException("The runtime collected while the heap was read");
          snapshot.SetIds(Track(snapshot));
          mySnapshots.Add(snapshot);
          return mySnapshots.Count - 1;
        }
      }
      finally
      {
        if (GCSettings.LatencyMode == GCLatencyMode.NoGCRegion)
          GC.EndNoGCRegion();
      }
    }

    /// <summary>
    /// Gives each live object of the snapshot its id: the one of the tracked object now at its
    /// address, wherever the collector has moved it since, or a new one.
    /// </summary>
    private int[] Track(HeapSnapshot snapshot)
    {
      var ids = new Dictionary<ulong, int>();
      for (var id = 0; id < myTracked.Count; id++)
      {
        var obj = myTracked[id].IsAllocated ? myTracked[id].Target : null;
        if (obj != null)
          ids[(ulong) Unsafe.As<object, IntPtr>(ref obj)] = id;
        else if (myTracked[id].IsAllocated)
          myTracked[id].Free();
      }
      var result = new int[snapshot.Addresses.Length];
      foreach (var index in snapshot.Objects)
      {
        var address = snapshot.Addresses[index];
        if (!ids.TryGetValue(address, out result[index]))
        {
          result[index] = myTracked.Count;
          myTracked.Add(GCHandle.Alloc(Unsafe.As<ulong, object>(ref address), GCHandleType.Weak));
        }
      }
      return result;
    }

    public IEnumerable<(string TypeName, Type Type, MemoryInfo Memory)> EvaluateObjectSet(Query[] expressions)
    {
      var (snapshot, objects) = Evaluate(expressions);
      return objects.GroupBy(x => snapshot.TypeOf(x))
        .Select(x => (x.Key.Name, x.Key.ReportedType, new MemoryInfo(x.Count(), x.Sum(o => snapshot.Sizes[o]))));
    }

    /// <summary>
    /// Traffic is the comparison of the two snapshots: new objects as allocated, dead ones as collected.
    /// </summary>
    public IEnumerable<(string TypeName, Type Type, TrafficInfo Traffic)> EvaluateTraffic(Query[] expressions)
    {
      var pair = new QueryExpression(((QueryExpression) expressions[0]).Argument, Operation.None, ExpressionType.Comparison);
      var filters = expressions.Skip(1).ToArray();
      var allocated = EvaluateObjectSet(new Query[] {pair, new QueryExpression(null, Operation.None, ExpressionType.NewMemory)}.Concat(filters).ToArray()).ToList();
      var collected = EvaluateObjectSet(new Query[] {pair, new QueryExpression(null, Operation.None, ExpressionType.DeadMemory)}.Concat(filters).ToArray()).ToList();
      return allocated.Select(x => x.TypeName).Union(collected.Select(x => x.TypeName)).Select(name =>
      {
        var a = allocated.FirstOrDefault(x => x.TypeName == name);
        var c = collected.FirstOrDefault(x => x.TypeName == name);
        return (name, a.Type ?? c.Type, new TrafficInfo(a.Memory, c.Memory));
      });
    }

    /// <summary>
    /// Gives the snapshot the chain ends on and the indexes of the chosen objects in it.
    /// </summary>
    private (HeapSnapshot, IEnumerable<int>) Evaluate(Query[] expressions)
    {
      HeapSnapshot snapshot = null;
      var pair = default(SnapshotPair);
      IEnumerable<int> objects = null;
      foreach (var query in expressions)
      {
        var expression = query as QueryExpression;
        switch (expression?.ExpressionType)
        {
          case ExpressionType.Snapshot:
            snapshot = mySnapshots[(int) expression.Argument];
            objects = snapshot.Objects;
            break;
          case ExpressionType.Comparison:
            pair = (SnapshotPair) expression.Argument;
            break;
          case ExpressionType.NewMemory:
            snapshot = mySnapshots[pair.To];
            objects = snapshot.Select(mySnapshots[pair.From], false);
            break;
          case ExpressionType.DeadMemory:
            snapshot = mySnapshots[pair.From];
            objects = snapshot.Select(mySnapshots[pair.To], false);
            break;
          case ExpressionType.SurvivedMemory:
            var old = (Origin) expression.Argument == Origin.OldSnapshot;
            snapshot = mySnapshots[old ? pair.From : pair.To];
            objects = snapshot.Select(mySnapshots[old ? pair.To : pair.From], true);
            break;
          case ExpressionType.RetainedObjectSet:
            objects = snapshot.GetRetained(objects);
            break;
          default:
            var filter = query;
            var current = snapshot;
            objects = objects.Where(x => Matches(filter, current.TypeOf(x)));
            break;
        }
      }
      return (snapshot, objects);
    }

    private static bool Matches(Query query, HeapType type)
    {
      if (query is Union union)
        return union.Queries.Any(x => Matches(x, type));

      var expression = (QueryExpression) query;
      var names = (string[]) expression.Argument;
      var interfaces = type.Type?.GetInterfaces() ?? System.Array.Empty<Type>();
      switch (expression.ExpressionType)
      {
        case ExpressionType.Type:
          return names.Contains(type.ReportedType?.FullName ?? type.Name);
        case ExpressionType.OpenGenericType:
          return type.Type != null && type.Type.IsGenericTypeDefinition && names.Contains(type.Type.FullName);
        case ExpressionType.Interface:
          return interfaces.Any(x => names.Contains(x.FullName));
        case ExpressionType.OpenGenericInterface:
          return interfaces.Any(x => x.IsGenericType && names.Contains(x.GetGenericTypeDefinition().FullName));
        case ExpressionType.Namespace:
          return names.Any(x => Regex.IsMatch(type.Namespace ?? "", "^" + Regex.Escape(x).Replace("\\*", ".*") + "$"));
        default:
          throw new NotSupportedException("Query step " + expression.ExpressionType);
      }
    }

    /// <summary>
    /// One snapshot in a few large arrays, so that it adds almost no objects to the heap it describes.
    /// </summary>
    private class HeapSnapshot
    {
      private readonly List<HeapType> myTypes = new List<HeapType>();
      private readonly int[] myTypeIndexes;
      private readonly int[] myReferenceStarts;
      private readonly ulong[] myReferences;
      private readonly ulong[] myRoots;
      private readonly bool[] myLive;
      private int[] myIdByIndex;
      private HashSet<int> myIds;
      private readonly Dictionary<ulong, int> myIndexes = new Dictionary<ulong, int>();

      public HeapSnapshot(ClrHeap heap)
      {
        var typeIndexes = new Dictionary<ulong, int>();
        var addresses = new List<ulong>();
        var types = new List<int>();
        var sizes = new List<long>();
        var starts = new List<int>();
        var references = new List<ulong>();
        foreach (var obj in heap.EnumerateObjects().Where(x => x.IsValid && !x.IsFree))
        {
          if (!typeIndexes.TryGetValue(obj.Type.MethodTable, out var type))
          {
            typeIndexes[obj.Type.MethodTable] = type = myTypes.Count;
            myTypes.Add(new HeapType(obj.Type));
          }
          myIndexes[obj.Address] = addresses.Count;
          addresses.Add(obj.Address);
          types.Add(type);
          sizes.Add((long) obj.Size);
          starts.Add(references.Count);
          if (obj.ContainsPointers)
            references.AddRange(obj.EnumerateReferenceAddresses(false, true));
        }
        starts.Add(references.Count);
        Addresses = addresses.ToArray();
        Sizes = sizes.ToArray();
        myTypeIndexes = types.ToArray();
        myReferenceStarts = starts.ToArray();
        myReferences = references.ToArray();
        myRoots = heap.EnumerateRoots().Select(x => x.Object.Address).Where(myIndexes.ContainsKey).ToArray();
        myLive = new bool[Addresses.Length];
        foreach (var index in Mark(myRoots.Select(x => myIndexes[x]), new HashSet<int>()))
          myLive[index] = true;
      }

      /// <summary>
      /// The objects reachable from the roots; the others are garbage not yet collected.
      /// </summary>
      public IEnumerable<int> Objects => Enumerable.Range(0, Addresses.Length).Where(x => myLive[x]);

      public ulong[] Addresses { get; }

      public long[] Sizes { get; }

      public HeapType TypeOf(int index) => myTypes[myTypeIndexes[index]];

      /// <summary>
      /// The objects of this snapshot that are (or are not) in the other one.
      /// </summary>
      public IEnumerable<int> Select(HeapSnapshot other, bool inOther) => Objects.Where(x => other.myIds.Contains(myIdByIndex[x]) == inOther);

      public void SetIds(int[] ids)
      {
        myIdByIndex = ids;
        myIds = new HashSet<int>(Objects.Select(x => ids[x]));
      }

      /// <summary>
      /// The objects that only the set keeps alive: reachable from it and no longer reachable from
      /// the roots once the set itself is taken away. The set belongs to them.
      /// </summary>
      public IEnumerable<int> GetRetained(IEnumerable<int> set)
      {
        var excluded = new HashSet<int>(set);
        var reachable = Mark(myRoots.Select(x => myIndexes[x]), excluded);
        return Mark(excluded, reachable);
      }

      private HashSet<int> Mark(IEnumerable<int> start, HashSet<int> stop)
      {
        var marked = new HashSet<int>();
        var stack = new Stack<int>(start);
        while (stack.Count > 0)
        {
          var index = stack.Pop();
          if (stop.Contains(index) || !marked.Add(index))
            continue;
          for (var i = myReferenceStarts[index]; i < myReferenceStarts[index + 1]; i++)
            if (myIndexes.TryGetValue(myReferences[i], out var reference))
              stack.Push(reference);
        }
        return marked;
      }
    }

    private class HeapType
    {
      public HeapType(ClrType type)
      {
        Name = type.Name;
        Type = Resolve(type);
        Namespace = Type != null ? Type.Namespace : Name?.Substring(0, Math.Max(0, Name.LastIndexOf('.')));
      }

      public string Name { get; }

      public Type Type { get; }

      public string Namespace { get; }

      /// <summary>
      /// A generic instantiation resolves to its definition, which is not reported as its type.
      /// </summary>
      public Type ReportedType => Type != null && Type.IsGenericTypeDefinition ? null : Type;

      private static Type Resolve(ClrType type)
      {
        if (type.IsArray || type.MetadataToken == 0 || type.Module?.Name == null)
          return null;
        var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(x => !x.IsDynamic && x.Location == type.Module.Name);
        try
        {
          return assembly?.ManifestModule.ResolveType(type.MetadataToken);
        }
        catch (ArgumentException)
        {
          return null;
        }
      }
    }
  }
}
