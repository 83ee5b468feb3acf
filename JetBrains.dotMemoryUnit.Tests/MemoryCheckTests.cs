/*
 * Tests that need a memory profiler. Each one builds objects in known numbers, takes checkpoints
 * with dotMemory.Check, and asserts the counts and sizes that the profiler reports for
 * differences, exclusively retained sets and traffic. The last test drives DotMemoryUnitController
 * by hand: AssertTraffic limits are checked at TestEnd, and no check is made after TestFailed.
 * GC.KeepAlive at the end of each test keeps the objects under test reachable until the checks
 * have read them.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using JetBrains.dotMemoryUnit;
using NUnit.Framework;

namespace JetBrains.dotMemoryUnit.Tests
{
  [TestFixture]
  public class MemoryCheckTests
  {
    public class Item
    {
      /// <summary>
      /// Two longs give every Item the same size, which ItemSize relies on.
      /// </summary>
      public long A, B;
    }

    public class Holder
    {
      public Item[] Items;
      public Item Shared;
    }

    // An Item is a header, a method table pointer and two longs on a 64-bit runtime.
    private const int ItemSize = 32;

    /// <summary>
    /// The items are held in a field, not a local, so clearing it makes the ten items unreachable
    /// before the second check.
    /// </summary>
    private Item[] myDying;

    // Objects are made in methods of their own, so that no stack slot of the test keeps them alive.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static Item[] NewItems(int count) => Enumerable.Range(0, count).Select(_ => new Item()).ToArray();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void NewDyingItems() => myDying = NewItems(10);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static Holder NewHolder(Item shared) => new Holder {Items = NewItems(10), Shared = shared};

    [Test]
    public void DifferenceAnswersNewDeadAndSurvivedObjects()
    {
      NewDyingItems();
      var surviving = NewItems(5);
      // The checkpoint sees 10 dying and 5 surviving items. After it the field is cleared and 100
      // more items are made, so the comparison should show 100 new, 10 dead and 5 survived.
      var checkpoint = dotMemory.Check();
      myDying = null;
      var created = NewItems(100);

      dotMemory.Check(memory =>
      {
        var difference = memory.GetDifference(checkpoint);
        var newItems = difference.GetNewObjects(where => where.Type.Is(typeof(Item)));
        Assert.That(newItems.ObjectsCount, Is.EqualTo(100));
        // 100 items of 32 bytes each give 3200 bytes.
        Assert.That(newItems.SizeInBytes, Is.EqualTo(100 * ItemSize));
        Assert.That(difference.GetDeadObjects(where => where.Type.Is(typeof(Item))).ObjectsCount, Is.EqualTo(10));
        Assert.That(difference.GetSurvivedObjects(where => where.Type.Is(typeof(Item))).ObjectsCount, Is.EqualTo(5));
        // Item is nested in this test namespace, which the pattern matches; the live items are the
        // 5 surviving plus the 100 created, 105 in all.
        Assert.That(memory.GetObjects(where => where.Namespace.Like("JetBrains.dotMemoryUnit.T*")).GetObjects(where => where.Type.Is(typeof(Item))).ObjectsCount,
          Is.EqualTo(105));
      });
      GC.KeepAlive(surviving);
      GC.KeepAlive(created);
    }

    [Test]
    public void ExclusivelyRetainedObjectsLeaveSharedOnesOut()
    {
      // The local also holds the shared item, so only the holder's array and its 10 items are
      // exclusively retained.
      var shared = new Item();
      var holder = NewHolder(shared);

      dotMemory.Check(memory =>
      {
        var retained = memory.GetObjects(where => where.Type.Is(typeof(Holder))).GetExclusivelyRetainedObjects();
        Assert.That(retained.GetObjects(where => where.Type.Is(typeof(Item))).ObjectsCount, Is.EqualTo(10));
        Assert.That(retained.GetObjects(where => where.Type.Is(typeof(Item[]))).ObjectsCount, Is.EqualTo(1));
      });
      GC.KeepAlive(holder);
      GC.KeepAlive(shared);
    }

    [Test]
    public void TrafficFromCheckpointGivesFilteredAllocation()
    {
      var checkpoint = dotMemory.Check();
      var created = NewItems(50);

      dotMemory.Check(memory =>
      {
        // Filtering by type leaves out the array and other objects that NewItems also allocates:
        // 50 items of 32 bytes, 1600 bytes, in a single per-type group.
        var traffic = memory.GetTrafficFrom(checkpoint).Where(where => where.Type.Is(typeof(Item)));
        Assert.That(traffic.AllocatedMemory.ObjectsCount, Is.EqualTo(50));
        Assert.That(traffic.AllocatedMemory.SizeInBytes, Is.EqualTo(50 * ItemSize));
        Assert.That(traffic.GroupByType().Single().Type, Is.EqualTo(typeof(Item)));
      });
      GC.KeepAlive(created);
    }

    // Starts the test itself, as a runner would from inside the test method.
    [AssertTraffic(AllocatedObjectsCount = 30, Types = new[] {typeof(Item)})]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Item[] AllocateWithLimitAbove()
    {
      // Called with no method, so the proxy takes the stack frame after DotMemoryUnitController,
      // which is this method; NoInlining keeps that frame. The method carries AssertTraffic, so a
      // snapshot is taken here.
      DotMemoryUnitController.TestStart();
      return NewItems(20);
    }

    [AssertTraffic(AllocatedObjectsCount = 10, Types = new[] {typeof(Item)})]
    public Item[] AllocateWithLimitBelow() => NewItems(20);

    [Test]
    public void AssertTrafficChecksLimitsAtTestEnd()
    {
      var created = AllocateWithLimitAbove();
      // 20 items are within the limit of 30.
      Assert.DoesNotThrow(() => DotMemoryUnitController.TestEnd());

      // This method does not start the test itself, so the runner's part is played here by passing
      // the method in.
      DotMemoryUnitController.TestStart(GetType().GetMethod(nameof(AllocateWithLimitBelow)));
      created = AllocateWithLimitBelow();
      // 20 items are over the limit of 10.
      Assert.Throws<AssertTrafficException>(() => DotMemoryUnitController.TestEnd());

      // A test that has already failed is not checked again.
      DotMemoryUnitController.TestStart(GetType().GetMethod(nameof(AllocateWithLimitBelow)));
      created = AllocateWithLimitBelow();
      // Marks the test failed, so TestEnd returns before checking the limit.
      DotMemoryUnitController.TestFailed();
      Assert.DoesNotThrow(() => DotMemoryUnitController.TestEnd());
      GC.KeepAlive(created);
    }
  }
}
