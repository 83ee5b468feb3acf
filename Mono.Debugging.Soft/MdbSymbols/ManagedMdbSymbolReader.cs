/*
 * Adapts a Mono .mdb symbol file to the managed symbol reader interface, wrapping its methods and
 * source files in objects that point back to this reader. Lookups by token or path go straight to
 * the symbol file. The document array and a path-to-methods map are built lazily and then reused.
 * The map is filled under a write lock and read under a read lock, so GetMethodsFromDocument
 * callers see it either empty or complete. Dispose releases both the symbol file and the lock.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Util;
using JetBrains.Util.Concurrency;
using Mono.CompilerServices.SymbolWriter;
using Mono.Debugging.Client.ManagedSymbols;

namespace Mono.Debugging.Soft.MdbSymbols
{
  public class ManagedMdbSymbolReader : IManagedSymbolReaderInternal
  {
    private readonly MonoSymbolFile myMdb;
    /// <summary>
    /// Stays null until the first GetDocuments call and holds that array afterwards.
    /// </summary>
    private IManagedSymbolDocument[] myDocuments;

    /// <summary>
    /// Groups the methods compiled from each source path. It stays empty until
    /// BuildMyDocumentToMethods runs.
    /// </summary>
    private readonly Dictionary<FileSystemPath, List<IManagedSymbolMethod>> myDocumentToMethods =
        new Dictionary<FileSystemPath, List<IManagedSymbolMethod>>();

    /// <summary>
    /// Recursion is allowed, so a thread already holding the lock may take it again.
    /// </summary>
    private readonly System.Threading.ReaderWriterLockSlim myReaderLock =
        new System.Threading.ReaderWriterLockSlim(System.Threading.LockRecursionPolicy.SupportsRecursion);

    public ManagedMdbSymbolReader([NotNull] MonoSymbolFile mdb)
    {
      myMdb = mdb;
    }

    public IManagedSymbolMethod GetMethod(uint token)
    {
      // Returns null when the symbol file has no method for the token.
      var mdbMethod = myMdb.GetMethodByToken((int) token);
      return mdbMethod == null ? null : new ManagedMdbSymbolMethod(mdbMethod, this);
    }

    public IManagedSymbolDocument GetDocument(FileSystemPath url)
    {
      // FindSource gives -1 for an unknown path. Any other result is looked up one higher, so a
      // result of 0 fetches source file 1.
      var documentIndex = myMdb.FindSource(url.FullPath);
      if (documentIndex == -1) return null;
      return GetDocument(documentIndex + 1);
    }

    public IManagedSymbolDocument[] GetDocuments()
    {
      // Built on the first call, and later calls return the same array instance.
      return myDocuments ?? (myDocuments = myMdb.Sources
                 .Select(x => (IManagedSymbolDocument) new ManagedMdbSymbolDocument(x, this))
                 .ToArray());
    }

    public IManagedSymbolDocument GetDocument(int index)
    {
      var mdbFile = myMdb.GetSourceFile(index);
      return new ManagedMdbSymbolDocument(mdbFile, this);
    }

    public IManagedSymbolMethod[] GetMethodsFromDocument(FileSystemPath url)
    {
      // If the map already holds the path, a shared read lock is enough. A copy is returned so
      // callers cannot change the cached list.
      using (myReaderLock.UsingReadLock())
      {
        if (myDocumentToMethods.TryGetValue(url, out var result))
          return result.ToArray();
      }

      // Otherwise the exclusive lock is taken and the map is built if it is still empty. A
      // non-empty map that lacks the path yields an empty array without a rebuild. If no method
      // maps to a source, the map stays empty and the build repeats on every miss.
      using (myReaderLock.UsingWriteLock())
      {
        if (myDocumentToMethods.Count == 0) BuildMyDocumentToMethods();
        return myDocumentToMethods.TryGetValue(url, out var methods)
            ? methods.ToArray()
            : EmptyArray<IManagedSymbolMethod>.Instance;
      }
    }

    private void BuildMyDocumentToMethods()
    {
      // Files each method under the URL of its compile unit's source file, creating the list the
      // first time a URL appears.
      foreach (var mdbMethod in myMdb.Methods)
      {
        var sourceFileIndex = mdbMethod.CompileUnit.SourceFile.Index;

        var source = GetDocument(sourceFileIndex);
        if (source != null)
        {
          if (!myDocumentToMethods.TryGetValue(source.URL, out var methodsInSources))
          {
            methodsInSources = new List<IManagedSymbolMethod>();
            myDocumentToMethods[source.URL] = methodsInSources;
          }

          methodsInSources.Add(new ManagedMdbSymbolMethod(mdbMethod, this));
        }
      }
    }

    public void Dispose()
    {
      myMdb?.Dispose();
      myReaderLock?.Dispose();
    }
  }
}
