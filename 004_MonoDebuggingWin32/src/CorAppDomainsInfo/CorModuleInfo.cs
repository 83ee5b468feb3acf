/*
 * Holds per-module data for a debugger session: the native module, its symbol reader (which can be
 * replaced later) and whether it is the core library. The Mvid is read on first use from the
 * session's metadata storage.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Debugger.CorApi.ComInterop;
using Mono.Debugging.Client;
using Mono.Debugging.Client.AppDomainsInfo;
using Mono.Debugging.Client.ManagedSymbols;

namespace Mono.Debugging.Win32.CorAppDomainsInfo
{
  public class CorModuleInfo : IModuleInfo<ICorDebugModule>, IDisposable
  {
    public CorDebuggerSession Session { get; }
    public ICorDebugModule Module { get; }
    public IManagedSymbolReader Reader { get; set; }
    public bool IsCorLib { get; }

    public Guid Mvid
    {
      get
      {
        // Guid.Empty also means "not loaded yet", so missing metadata stores Empty and the lookup
        // runs again on the next read.
        if (myMvid == Guid.Empty)
          return myMvid = Session.MetadataStorage.GetMetadataForModule(Module)?.Mvid ?? Guid.Empty;
        return myMvid;
      }
    }

    private Guid myMvid = Guid.Empty;

    IDebuggerSession IModuleInfo<ICorDebugModule>.Session => Session;

    public CorModuleInfo([NotNull] CorDebuggerSession session, [NotNull] ICorDebugModule module, [CanBeNull] IManagedSymbolReader reader, bool isCorLib)
    {
      Session = session;
      Module = module;
      Reader = reader;
      IsCorLib = isCorLib;
    }

    /// <summary>
    /// Nothing is released here, including the symbol reader.
    /// </summary>
    public void Dispose()
    {
    }
  }
}
