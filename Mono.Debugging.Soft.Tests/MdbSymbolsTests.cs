/*
 * Tests the soft debugger's symbol readers on two inputs: a sample compiled once per fixture with
 * mcs, which writes an .mdb, and this test assembly, whose .pdb is read by ManagedPdbSymbolReader.
 * One test reads the sample's method, document, checksum, sequence points and local scopes from
 * the .mdb. The other checks which reader the factory returns for each DebugSymbolsKind, or
 * whether it returns null or throws, both from a path and from a stream.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using JetBrains.Util;
using Mono.Debugging.Client;
using Mono.Debugging.Client.ManagedSymbols;
using Mono.Debugging.Client.ManagedSymbols.PdbSymbols;
using Mono.Debugging.Soft.MdbSymbols;
using NUnit.Framework;

namespace Mono.Debugging.Soft.Tests
{
  [TestFixture]
  public class MdbSymbolsTests
  {
    /// <summary>
    /// The metadata token that the reader is asked for Sum; the top byte 0x06 is the MethodDef
    /// table, and Sum is the sample's only method.
    /// </summary>
    private const uint SumToken = 0x06000001;
    /// <summary>
    /// The sample source is expected to be copied beside the test binaries; the .mdb records this
    /// path, and the document URL assertions compare against it.
    /// </summary>
    private static readonly string ourSource = Path.Combine(AppContext.BaseDirectory, "MdbSample", "Sample.cs");
    private static readonly string ourPdbAssembly = typeof(MdbSymbolsTests).Assembly.Location;
    private string myDir;
    private string myMdbAssembly;

    [OneTimeSetUp]
    public void CompileSampleWithMcs()
    {
      // A fresh temporary directory per fixture holds the compiled sample and its .mdb, and
      // DeleteSample removes it with them.
      myDir = Directory.CreateTempSubdirectory().FullName;
      myMdbAssembly = Path.Combine(myDir, "Sample.dll");
      Mcs.CompileWithMdb(ourSource, myMdbAssembly, "-target:library");
    }

    [OneTimeTearDown]
    public void DeleteSample() => Directory.Delete(myDir, true);

    private static IManagedSymbolReader Read(string assembly, DebugSymbolsKind kind) =>
      new SoftDebuggerManagedSymbolReaderFactory().CreateManagedSymbolReader(FileSystemPath.TryParse(assembly, FileSystemPathInternStrategy.LOCAL), kind);

    private static IManagedSymbolReader Read(Stream stream, DebugSymbolsKind kind) => new SoftDebuggerManagedSymbolReaderFactory().CreateManagedSymbolReader(stream, kind);

    [Test]
    public void ReadsMethodsDocumentsAndLocalsOfAnMdb()
    {
      using var reader = (ManagedMdbSymbolReader) Read(myMdbAssembly, DebugSymbolsKind.Mdb);
      var url = FileSystemPath.TryParse(ourSource, FileSystemPathInternStrategy.LOCAL);
      var method = reader.GetMethod(SumToken);
      Assert.That(method.Document.URL, Is.EqualTo(url));
      // The document checksum is expected to be the MD5 hash of the source file's bytes.
      Assert.That(reader.GetDocuments().Single().Checksum, Is.EqualTo(MD5.HashData(File.ReadAllBytes(ourSource))));
      Assert.That(reader.GetMethod(0x06000099), Is.Null);

      // The marked line is found by its comment rather than by a fixed number; the +1 turns the
      // zero-based index into a one-based line.
      var firstLine = Array.FindIndex(File.ReadAllLines(ourSource), x => x.EndsWith("// first statement")) + 1;
      var point = method.SequencePoints.Single(x => x.StartLine == firstLine);
      // Column 5 is where var starts after four spaces of indentation, and offset 1 is the IL
      // offset expected for that statement.
      Assert.That((point.StartColumn, point.EndLine, point.Offset, point.Document.URL), Is.EqualTo((5, firstLine, 1, url)));

      // The root scope holds total, its single child holds the foreach variable value, and that
      // child's single child is the loop body, which holds doubled.
      var doubled = method.RootScope.Children.Single().Children.Single();
      Assert.That(doubled.LocalVariables.Single(), Has.Property("Name").EqualTo("doubled").And.Property("IlIndex").EqualTo(4));
      Assert.That(doubled.Parent.LocalVariables.Single().Name, Is.EqualTo("value"));
      Assert.That(method.RootScope.LocalVariables.Single().Name, Is.EqualTo("total"));

      // Asking for a document the file does not hold leaves the other documents' method lists as they were.
      Assert.That(reader.GetDocument(url).Methods, Has.Length.EqualTo(1));
      Assert.That(reader.GetMethodsFromDocument(FileSystemPath.TryParse("/none.cs", FileSystemPathInternStrategy.LOCAL)), Is.Empty);
      Assert.That(reader.GetDocument(url).Methods.Select(x => x.Token), Is.EqualTo(new[] {SumToken}));
    }

    [Test]
    public void PicksTheReaderBySymbolsKind()
    {
      // PortableOrCecilOrMdb picks the reader by the symbols it finds: an .mdb for the mcs sample
      // and a .pdb for this assembly.
      Assert.That(Read(myMdbAssembly, DebugSymbolsKind.PortableOrCecilOrMdb), Is.TypeOf<ManagedMdbSymbolReader>());
      Assert.That(Read(ourPdbAssembly, DebugSymbolsKind.PortableOrCecilOrMdb), Is.TypeOf<ManagedPdbSymbolReader>());
      Assert.That(Read(ourPdbAssembly, DebugSymbolsKind.Portable), Is.TypeOf<ManagedPdbSymbolReader>());
      // A kind that does not match the file's symbols gives null, None gives null here as well,
      // and PdbOnly throws.
      Assert.That(Read(ourPdbAssembly, DebugSymbolsKind.Mdb), Is.Null);
      Assert.That(Read(myMdbAssembly, DebugSymbolsKind.None), Is.Null);
      Assert.That(() => Read(myMdbAssembly, DebugSymbolsKind.PdbOnly), Throws.InvalidOperationException);

      // The same choices are made from streams; here the stream is the symbol file itself, not the
      // assembly.
      using var mdb = File.OpenRead(myMdbAssembly + ".mdb");
      using var pdb = File.OpenRead(Path.ChangeExtension(ourPdbAssembly, "pdb"));
      Assert.That(Read(mdb, DebugSymbolsKind.Mdb), Is.TypeOf<ManagedMdbSymbolReader>());
      Assert.That(Read(pdb, DebugSymbolsKind.PortableOrCecilOrMdb), Is.TypeOf<ManagedPdbSymbolReader>());
      Assert.That(Read(pdb, DebugSymbolsKind.Portable), Is.TypeOf<ManagedPdbSymbolReader>());
      Assert.That(Read(pdb, DebugSymbolsKind.None), Is.Null);
      Assert.That(() => Read(pdb, DebugSymbolsKind.PdbOnly), Throws.InvalidOperationException);
    }
  }
}
