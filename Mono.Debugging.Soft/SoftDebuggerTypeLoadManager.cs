using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using Mono.Debugger.Soft;

namespace Mono.Debugging.Soft
{
  /// <summary>
  /// Keeps the debuggee's type-load requests to the source files and type names the break events
  /// need: one request filtered by source file, one by type name. Filters added before the start
  /// are applied when it starts.
  /// </summary>
  public class SoftDebuggerTypeLoadManager
  {
    private readonly object myLock = new object();
    private readonly HashSet<string> mySourceFiles = new HashSet<string>();
    private readonly HashSet<string> myTypeNames = new HashSet<string>();
    private VirtualMachine myVirtualMachine;

    [CanBeNull] public TypeLoadEventRequest SourceFileRequest { get; private set; }
    [CanBeNull] public TypeLoadEventRequest TypeNameRequest { get; private set; }

    public void Start([NotNull] VirtualMachine virtualMachine)
    {
      lock (myLock)
      {
        myVirtualMachine = virtualMachine;
        SourceFileRequest = Apply(SourceFileRequest, mySourceFiles, (request, filter) => request.SourceFileFilter = filter);
        TypeNameRequest = Apply(TypeNameRequest, myTypeNames, (request, filter) => request.TypeNameFilter = filter);
      }
    }

    public void UpdateTypeLoadFiltersForSourceFile([NotNull] string sourceFile)
    {
      lock (myLock)
      {
        if (mySourceFiles.Add(sourceFile))
          SourceFileRequest = Apply(SourceFileRequest, mySourceFiles, (request, filter) => request.SourceFileFilter = filter);
      }
    }

    public void UpdateTypeLoadFiltersForTypeName([NotNull] string typeName)
    {
      lock (myLock)
      {
        if (myTypeNames.Add(typeName))
          TypeNameRequest = Apply(TypeNameRequest, myTypeNames, (request, filter) => request.TypeNameFilter = filter);
      }
    }

    /// <summary>
    /// A filter is changed on a disabled request, so the request is switched off and on again.
    /// </summary>
    private TypeLoadEventRequest Apply(TypeLoadEventRequest request, HashSet<string> values, System.Action<TypeLoadEventRequest, string[]> setFilter)
    {
      if (myVirtualMachine == null || values.Count == 0)
        return request;
      if (request == null)
        request = myVirtualMachine.CreateTypeLoadRequest();
      else
        request.Disable();
      setFilter(request, values.ToArray());
      request.Enable();
      return request;
    }
  }
}
