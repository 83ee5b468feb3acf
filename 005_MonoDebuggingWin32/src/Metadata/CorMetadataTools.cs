/*
 * Answers method, declaring-type and base-type queries over metadata types for the evaluation
 * layer.
 */
using System.Linq;
using System.Reflection;
using JetBrains.Metadata.Reader.API;
using Mono.Debugging.Evaluation.Metadata;

namespace Mono.Debugging.Win32.Metadata
{
  public class CorMetadataTools: IMetadataTools<IMetadataType, IMetadataMethod>
  {
    /// <summary>
    /// A type without type info yields an empty array. BindingFlags.Default skips filtering and
    /// returns the type's methods as they are, while any other flags keep only the methods that
    /// match them.
    /// </summary>
    public IMetadataMethod[] GetMethods(IMetadataType type, BindingFlags flags = BindingFlags.Default)
    {
      IMetadataTypeInfo typeInfo = type.GetTypeInfoForMetadataType();
      if (typeInfo == null)
        return new IMetadataMethod[0];
      IMetadataMethod[] methods = typeInfo.GetMethods();
      if (flags == BindingFlags.Default)
        return methods;
      return methods.Where(method => method.MatchesFlags(flags)).ToArray();
    }

    public IMetadataMethod[] GetMethods(IMetadataType typeInfo, string name, bool caseSensitive = true, BindingFlags flags = BindingFlags.Default)
    {
      IMetadataMethod[] methods = GetMethods(typeInfo, flags);
      // Name matching runs after flag filtering, so a method is returned only if both conditions
      // hold.
      return methods.Where(method => method.MatchesName(name, caseSensitive)).ToArray();
    }

    public IMetadataType GetDeclaringType(IMetadataMethod method)
    {
      return method.DeclaringType.ToClassType();
    }

    public IMetadataType GetBaseType(IMetadataType type)
    {
      return type.GetBaseType();
    }
  }
}
