/*
 * Converts a batch of description files in parallel and takes each item's input and output paths
 * from its metadata dictionary.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace JetBrains.ReSharper.Build.Tools
{
  public class JsLibGenTaskStub
  {
    /// <summary>
    /// All of the work happens in the constructor. ForAll blocks until every item is done, and an
    /// exception thrown for an item reaches the caller wrapped by PLINQ.
    /// </summary>
    public JsLibGenTaskStub(Dictionary<string, string>[] paramin, List<Dictionary<string, string>> paramout, IDictionary<string, Action<string>> messenger)
    {
      //create files concurrently
      Partitioner.Create(paramin, true).AsParallel().WithDegreeOfParallelism(Environment.ProcessorCount * 2).ForAll((meta) =>
      {
        var inputFile = meta["FullPath"];

        if (string.IsNullOrEmpty(inputFile))
          throw new InvalidOperationException("The InputFile is required.");
        if (!File.Exists(inputFile))
          throw new InvalidOperationException($"The input file “{inputFile}” could not be found.");

        var outputPath = meta["OutputFile"];

        if (string.IsNullOrEmpty(outputPath))
          throw new InvalidOperationException("The OutputFile is required.");

	    // Generate's errors go to the messenger's "E" callback, so that key must be present.
	    var gen = new JsLibGenerator(inputFile, outputPath, messenger["E"]);
	    gen.Generate();
      });
    }
  }
}
