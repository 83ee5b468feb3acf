/*
 * Answers method and type-hierarchy queries over metadata types for the evaluator. Methods come
 * from the type info resolved for a type, are filtered by binding flags, and may then be filtered
 * by name.
 */
using System.Reflection;
using JetBrains.Metadata.Reader.API;
using Mono.Debugging.Evaluation.Metadata;
using System.Linq;

namespace Mono.Debugging.Win32.Metadata
{
    public class CorMetadataTools : IMetadataTools<IMetadataType, IMetadataMethod>
    {
        public IMetadataMethod[] GetMethods(IMetadataType type, BindingFlags flags = BindingFlags.Default)
        {
            var typeInfo = type.GetTypeInfoForMetadataType();
            // A type whose type info cannot be resolved yields an empty array rather than null, so
            // callers can always enumerate the result.
            if (typeInfo == null)
                return new IMetadataMethod[0];

            var methods = typeInfo.GetMethods();

            // Default flags skip filtering and return the whole method list unchanged.
            if (flags == BindingFlags.Default)
                return methods;

            return methods.Where(method => method.MatchesFlags(flags)).ToArray();
        }

        public IMetadataMethod[] GetMethods(IMetadataType typeInfo, string name, bool caseSensitive = true,
            BindingFlags flags = BindingFlags.Default)
        {
            var methods = GetMethods(typeInfo, flags);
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
