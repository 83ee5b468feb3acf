/*
 * Tests the portable PDB reader on this test assembly's own symbols, using the private Sample
 * method as a known target. They check its document, checksum, sequence points, nested scopes,
 * locals and imports, and then compare against the same points read from the PDB stream. Other
 * tests list inputs for which the factory gives null, including an invalid PDB placed beside the
 * assembly, and check that SymbolReaderWrapper passes calls on to its provider.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Security.Cryptography;
using JetBrains.Util;
using Mono.Debugging.Client;
using Mono.Debugging.Client.ManagedSymbols;
using Mono.Debugging.Client.ManagedSymbols.PdbSymbols;
using NUnit.Framework;
using Sb = System.Text.StringBuilder;

namespace Mono.Debugging.Tests
{
  [TestFixture]
  public class PdbSymbolsTests
  {
    private static readonly string ourAssembly = typeof(PdbSymbolsTests).Assembly.Location;
    /// <summary>
    /// Sample is private and static, so both binding flags are needed to find it.
    /// </summary>
    private static readonly uint ourToken = (uint) typeof(PdbSymbolsTests).GetMethod(nameof(Sample), BindingFlags.NonPublic | BindingFlags.Static).MetadataToken;

    private static int Sample(int[] values)
    {
      // The marker comment lets the test find this line in the source file; the statement's
      // 6-space indent puts it at column 7.
      var total = 0; // first statement
      foreach (var value in values)
      {
        var doubled = value * 2;
        total += doubled;
      }
      // A new StringBuilder has length 0, so this returns total unchanged while using the Sb
      // alias.
      return total + new Sb().Length;
    }

    private static FileSystemPath Path(string path) => FileSystemPath.TryParse(path, FileSystemPathInternStrategy.LOCAL);

    /// <summary>
    /// Defaults to PdbOnly and casts to the internal interface to reach the document and method
    /// queries.
    /// </summary>
    private static IManagedSymbolReaderInternal Read(string assembly, DebugSymbolsKind kind = DebugSymbolsKind.PdbOnly) =>
      (IManagedSymbolReaderInternal) new ManagedPdbSymbolReaderFactory().CreateManagedSymbolReader(Path(assembly), kind);

    [Test]
    public void ReadsMethodsDocumentsScopesAndImportsOfAPortablePdb()
    {
      using var reader = Read(ourAssembly);
      var method = reader.GetMethod(ourToken);
      var url = method.Document.URL;
      Assert.That(url.FullPath, Does.EndWith("PdbSymbolsTests.cs"));
      // The stored checksum must equal the SHA-256 of the source file as it is on disk.
      Assert.That(reader.GetDocument(url).Checksum, Is.EqualTo(SHA256.HashData(File.ReadAllBytes(url.FullPath))));
      Assert.That(reader.GetDocuments().Select(x => x.URL), Does.Contain(url));
      Assert.That(reader.GetMethodsFromDocument(url).Select(x => x.Token), Does.Contain(ourToken));
      Assert.That(reader.GetMethod(0x06FFFFFF), Is.Null);

      // FindIndex is zero-based, so adding 1 gives the 1-based line. If the marker is not found,
      // the result is 0, which matches no point, and Single throws.
      var firstLine = Array.FindIndex(File.ReadAllLines(url.FullPath), x => x.EndsWith("// first statement")) + 1;
      var points = method.SequencePoints;
      Assert.That(points.Single(x => x.StartLine == firstLine).StartColumn, Is.EqualTo(7));
      // Requires at least one hidden point and offsets in ascending order.
      Assert.That(points.Any(x => x.IsHidden) && points.Select(x => x.Offset).SequenceEqual(points.Select(x => x.Offset).Order()));

      // Scopes nest three deep: the root scope holds total, its only child holds the loop scope,
      // and the loop scope holds doubled.
      var doubled = method.RootScope.Children.Single().Children.Single();
      Assert.That(doubled.LocalVariables.Single(), Has.Property("Name").EqualTo("doubled").And.Property("IlIndex").EqualTo(4));
      Assert.That(doubled.Parent.Parent.LocalVariables.Single().Name, Is.EqualTo("total"));
      Assert.That(doubled.Method.Token, Is.EqualTo(ourToken));
      var imports = Enumerable.Empty<IManagedImport>();
      // Imports are gathered by walking the import scope chain up through Parent until it is null.
      for (var scope = method.RootScope.ImportScope; scope != null; scope = scope.Parent)
        imports = imports.Concat(scope.Imports);
      Assert.That(imports.Select(x => (x.Kind, x.Alias, x.TargetNamespace)),
        Does.Contain((ImportDefinitionKind.ImportNamespace, (string) null, "NUnit.Framework")).And.Contains((ImportDefinitionKind.AliasType, "Sb", (string) null)));

      using var stream = File.OpenRead(System.IO.Path.ChangeExtension(ourAssembly, "pdb"));
      // Reading from the PDB stream with kind None must give the same offsets and lines as reading
      // by path.
      using var fromStream = (IManagedSymbolReaderInternal) new ManagedPdbSymbolReaderFactory().CreateManagedSymbolReader(stream, DebugSymbolsKind.None);
      Assert.That(fromStream.GetMethod(ourToken).SequencePoints.Select(x => (x.Offset, x.StartLine)), Is.EqualTo(points.Select(x => (x.Offset, x.StartLine))));
    }

    [Test]
    public void GivesNullWhereTheFactoryCannotRead()
    {
      // Each of these inputs is expected to give null: a missing file, a bare file name, the
      // Portable kind, and a stream that isn't a PDB.
      Assert.That(Read("/nonexistent/A.dll"), Is.Null);
      Assert.That(Read(System.IO.Path.GetFileName(ourAssembly)), Is.Null);
      Assert.That(Read(ourAssembly, DebugSymbolsKind.Portable), Is.Null);
      Assert.That(new ManagedPdbSymbolReaderFactory().CreateManagedSymbolReader(new MemoryStream(new byte[8]), DebugSymbolsKind.PdbOnly), Is.Null);

      // Without a PDB beside it, the one recorded in the assembly's debug directory is read.
      var dir = Directory.CreateTempSubdirectory().FullName;
      try
      {
        var copy = System.IO.Path.Combine(dir, "A.dll");
        File.Copy(ourAssembly, copy);
        Assert.That(Read(copy).GetMethod(ourToken), Is.Not.Null);
        File.WriteAllText(System.IO.Path.Combine(dir, "A.pdb"), "not a portable PDB");
        // A PDB beside the assembly takes the place of the one named in the debug directory; when
        // it is invalid, the factory gives null.
        Assert.That(Read(copy), Is.Null);
      }
      finally
      {
        Directory.Delete(dir, true);
      }
    }

    [Test]
    public void WrapperForwardsToTheProvider()
    {
      var provider = new Provider();
      var wrapper = new SymbolReaderWrapper(provider, true);
      wrapper.GetMethod(42);
      wrapper.GetDocument(Path("/a.cs"));
      wrapper.GetDocuments();
      // The expected string shows each call reaching the provider in order, and the two lookups
      // carrying the flag as True.
      Assert.That(provider.Calls, Is.EqualTo("M42True D/a.csTrue Ds "));
    }

    /// <summary>
    /// Records each call as a code plus arguments followed by a space, and returns null for all of
    /// them.
    /// </summary>
    private class Provider : IModuleDebugDataProviderInternal
    {
      public string Calls = "";
      public IManagedSymbolMethod GetMethod(uint token, bool canGetInfoFromHost) => Record($"M{token}{canGetInfoFromHost}") as IManagedSymbolMethod;
      public IManagedSymbolDocument GetDocument(FileSystemPath url, bool canGetInfoFromHost) => Record($"D{url}{canGetInfoFromHost}") as IManagedSymbolDocument;
      public IManagedSymbolDocument[] GetDocuments() => Record("Ds") as IManagedSymbolDocument[];

      private object Record(string call)
      {
        Calls += call + " ";
        return null;
      }
    }
  }
}
