using System;
using System.Collections.Concurrent;
using System.Linq;
using Mono.Debugger.Soft;

namespace Mono.Debugging.Soft.SoftDebuggerAppDomainsInfo
{
  /// <summary>
  /// The infos of app domains, assemblies or modules, keyed by the debugger agent's id of their
  /// mirror, made on first request; safe to use from any thread.
  /// </summary>
  public class SoftDebuggerMirrorInfos<TMirror, TInfo> where TMirror : Mirror where TInfo : class
  {
    private readonly ConcurrentDictionary<long, TInfo> myInfos = new ConcurrentDictionary<long, TInfo>();
    private readonly Func<TMirror, TInfo> myCreate;

    public SoftDebuggerMirrorInfos(Func<TMirror, TInfo> create)
    {
      myCreate = create;
    }

    public TInfo GetOrCreate(TMirror mirror) => myInfos.GetOrAdd(mirror.Id, _ => myCreate(mirror));

    public TInfo TryGet(TMirror mirror) => myInfos.TryGetValue(mirror.Id, out var info) ? info : null;

    public TInfo Remove(TMirror mirror) => myInfos.TryRemove(mirror.Id, out var info) ? info : null;

    public TInfo[] GetAll() => myInfos.Values.ToArray();
  }
}
