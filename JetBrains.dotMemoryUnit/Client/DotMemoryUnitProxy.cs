/*
 * Connects the library to the memory profiler. The profiler switches support on from outside the
 * test code by naming its host type (assembly-qualified) in the environment variable HostVariable;
 * without it every check runs without support. The instance follows the running test: at TestStart
 * it takes a snapshot if the test method carries AssertTraffic limits, and at TestEnd it checks them
 * against the traffic since then, unless the test has already failed.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using JetBrains.dotMemoryUnit.Client.Interface;
using JetBrains.dotMemoryUnit.Properties;

namespace JetBrains.dotMemoryUnit.Client
{
  internal class DotMemoryUnitProxy
  {
    internal const string HostVariable = "DOTMEMORYUNIT_PROFILER_HOST";

    private static readonly Exception ourConnectError;
    private readonly IMemoryProfilerHost myHost;
    private MethodBase myTestMethod;
    private int? myTestStartSnapshot;
    private bool myTestFailed;

    static DotMemoryUnitProxy()
    {
      var hostType = Environment.GetEnvironmentVariable(HostVariable);
      if (string.IsNullOrEmpty(hostType))
        return;
      try
      {
        Instance = new DotMemoryUnitProxy((IMemoryProfilerHost) Activator.CreateInstance(Type.GetType(hostType, true)));
      }
      catch (Exception e)
      {
        ourConnectError = e;
      }
    }

    private DotMemoryUnitProxy(IMemoryProfilerHost host)
    {
      myHost = host;
    }

    public static DotMemoryUnitProxy Instance { get; }

    public static bool IsEnabledSilent => Instance != null;

    /// <summary>
    /// Unlike IsEnabledSilent, tells of a profiler that was asked for but could not be connected.
    /// </summary>
    public static bool IsEnabled
    {
      get
      {
        if (ourConnectError != null)
          throw new DotMemoryUnitException(string.Format(Resources.Proxy_HostNotConnected_Template, HostVariable), ourConnectError);
        return IsEnabledSilent;
      }
    }

    public static int GetSnapshot() => Instance.myHost.GetSnapshot();

    public static void AssertWithSupport()
    {
      throw new DotMemoryUnitException(string.Format(Resources.RunWithoutSupport_Template, dotMemory.CheckMethodName));
    }

    public static MemoryInfo EvaluateObjectSet(Query[] expressions)
    {
      var types = EvaluateObjectSetByType(expressions);
      return new MemoryInfo(types.Sum(x => (int) x.ObjectsCount), types.Sum(x => x.SizeInBytes));
    }

    public static TypeMemoryInfo.ChunkArray EvaluateObjectSetByType(Query[] expressions)
    {
      var types = Instance.myHost.EvaluateObjectSet(expressions).Select(x => new TypeMemoryInfo(x.Memory, x.TypeName, x.Type)).ToList();
      return new TypeMemoryInfo.ChunkArray(types.Count, types);
    }

    public static TypeTrafficInfo.ChunkArray EvaluateTrafficByType(Query[] expressions)
    {
      var types = Instance.myHost.EvaluateTraffic(expressions).Select(x => new TypeTrafficInfo(x.Traffic, x.TypeName, x.Type)).ToList();
      return new TypeTrafficInfo.ChunkArray(types.Count, types);
    }

    /// <summary>
    /// Without a method given, the test method is the caller of DotMemoryUnitController.TestStart.
    /// </summary>
    public void TestStart(MethodBase testMethod)
    {
      myTestMethod = testMethod ?? new StackTrace().GetFrames()
        .SkipWhile(x => x.GetMethod()?.DeclaringType != typeof(DotMemoryUnitController)).Skip(1).First().GetMethod();
      myTestFailed = false;
      myTestStartSnapshot = myTestMethod.IsDefined(typeof(AssertTrafficAttribute), true) ? GetSnapshot() : null;
    }

    public void SetTestFailed()
    {
      myTestFailed = true;
    }

    public void SetTestFailedOnMemoryAssert()
    {
      SetTestFailed();
    }

    public void TestEnd()
    {
      var start = myTestStartSnapshot;
      myTestStartSnapshot = null;
      if (start == null || myTestFailed)
        return;

      var end = GetSnapshot();
      foreach (var attribute in myTestMethod.GetCustomAttributes<AssertTrafficAttribute>(true))
      {
        if (!attribute.Valid)
          throw new DotMemoryUnitException(string.Format(Resources.AssertTraffic_InvalidAttribute_Template, myTestMethod.Name));

        // An unset limit reads as a negative number, a set one as zero or more.
        var allocated = attribute.CreateQuery(start.Value, end).AllocatedMemory;
        if ((attribute.AllocatedObjectsCount >= 0 && allocated.ObjectsCount > attribute.AllocatedObjectsCount) ||
            (attribute.AllocatedSizeInBytes >= 0 && allocated.SizeInBytes > attribute.AllocatedSizeInBytes))
          throw new AssertTrafficException(string.Format(Resources.AssertTraffic_Failed_Template, allocated, myTestMethod.Name));
      }
    }
  }
}
