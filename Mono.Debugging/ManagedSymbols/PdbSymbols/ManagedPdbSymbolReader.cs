/*
 * Serves symbol queries against one parsed PDB: methods by metadata token, documents by URL or
 * index, and the methods that have sequence points in a given document. Method and document
 * lookups build a new wrapper on each call, while the full document list is built once and cached.
 * The document-to-methods map is built once, on the first call to GetMethodsFromDocument, under a
 * write lock; afterwards hits are served under a read lock. Wrappers it creates receive this
 * reader so they can resolve documents and method lists back through it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Debug;
using JetBrains.Util;
using JetBrains.Util.Concurrency;

namespace Mono.Debugging.Client.ManagedSymbols.PdbSymbols
{
  public class ManagedPdbSymbolReader : IManagedSymbolReaderInternal
  {
    private readonly DebugData         myDebugData;
    private          IManagedSymbolDocument[]        myDocuments;
    private readonly DebugDataOrigin   myOrigin;
    /// <summary>
    /// Keys are paths parsed with the interning strategy that ManagedPdbSymbolDocument also uses
    /// for its URL.
    /// </summary>
    private readonly Dictionary<FileSystemPath, List<IManagedSymbolMethod>> myDocumentToMethods = new Dictionary<FileSystemPath, List<IManagedSymbolMethod>>();
    /// <summary>
    /// Recursion is allowed, so re-entering the lock on the same thread does not throw.
    /// </summary>
    private readonly ReaderWriterLockSlim                                   myReaderLock        = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
    /// <summary>
    /// Set only after a build finishes, so the map is never built twice.
    /// </summary>
    private          bool                                                   myDocumentToMethodsBuilt;

    public ManagedPdbSymbolReader([NotNull] DebugData debugData, DebugDataOrigin origin)
    {
      myDebugData = debugData;
      myOrigin = origin;
    }

    public IManagedSymbolMethod GetMethod(uint token)
    {
      var debugMethod = myDebugData.TryGetMethod(new MetadataToken(token));
      // Null when the token is not in the debug data; each hit is a fresh wrapper.
      return debugMethod == null ? null : new ManagedPdbSymbolMethod(debugMethod, this);
    }

    public IManagedSymbolDocument GetDocument(FileSystemPath url)
    {
      var debugDocument = myDebugData.TryGetDocument(url.FullPath);
      return debugDocument == null ? null : new ManagedPdbSymbolDocument(debugDocument, this, myOrigin);
    }

    public IManagedSymbolDocument GetDocument(int index)
    {
      var debugDocument = myDebugData.TryGetDocument(index);
      return debugDocument == null ? null : new ManagedPdbSymbolDocument(debugDocument, this, myOrigin);
    }

    public IManagedSymbolDocument[] GetDocuments() =>
      myDocuments ??
      (myDocuments = myDebugData.Documents.Select(source => (IManagedSymbolDocument) new ManagedPdbSymbolDocument(source, this, myOrigin)).ToArray());
    
    public IManagedSymbolMethod[] GetMethodsFromDocument(FileSystemPath url)
    {
      // Fast path: after the map is built, known paths are answered under a shared read lock,
      // returning a copy so callers cannot change the list.
      using (myReaderLock.UsingReadLock())
      {
        if (myDocumentToMethods.TryGetValue(url, out var methods))
          return methods.ToArray();
      }

      // Before the build the map is empty, so the first call always reaches this point; paths with
      // no methods also come here on each call.
      using (myReaderLock.UsingWriteLock())
      {
        // Checked again under the write lock because another thread may have built the map between
        // releasing the read lock and taking this one.
        if (!myDocumentToMethodsBuilt)
        {
          BuildMyDocumentToMethods();
          myDocumentToMethodsBuilt = true;
        }
        // A path with no methods gets an empty array, not null.
        return myDocumentToMethods.TryGetValue(url, out var methods) ? methods.ToArray() : EmptyArray<IManagedSymbolMethod>.Instance;
      }
    }

    /// <summary>
    /// Adds each method to the list of every document in which it has sequence points; a method
    /// spread across two files appears under both paths. Document indices the debug data cannot
    /// resolve are skipped.
    /// </summary>
    private void BuildMyDocumentToMethods()
    {
      foreach (var method in myDebugData.Methods)
      {
        foreach (var documentIndex in method.SequencePointsDocumentIndices)
        {
          var document = myDebugData.TryGetDocument(documentIndex);
          if (document == null) continue;

          var path = FileSystemPath.TryParse(document.URL, FileSystemPathInternStrategy.INTERN);
          if (!myDocumentToMethods.TryGetValue(path, out var methods))
          {
            methods = new System.Collections.Generic.List<IManagedSymbolMethod>();
            myDocumentToMethods[path] = methods;
          }
          methods.Add(new ManagedPdbSymbolMethod(method, this));
        }
      }
    }

    /// <summary>
    /// Only the lock is released; the debug data and map are left as is.
    /// </summary>
    public void Dispose()
    {
      myReaderLock?.Dispose();
    }
  }
}
