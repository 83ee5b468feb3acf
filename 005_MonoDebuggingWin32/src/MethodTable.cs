/*
 * Holds extension methods grouped by a string key, with one key mapping to a list of methods; the
 * map starts empty.
 */
using JetBrains.Metadata.Reader.API;
using JetBrains.Util;
using Mono.Debugging.Backend;
using Mono.Debugging.Client;
using Mono.Debugging.Evaluation;

namespace Mono.Debugging.Win32
{
  public class MethodTable
  {
    public OneToListMap<string, IMetadataMethod> ExtensionMethods { get; internal set; }

    public MethodTable()
    {
      ExtensionMethods = new OneToListMap<string, IMetadataMethod>();
    }
  }
}
