/*
 * Tells the overload resolver what it needs to know about metadata types, methods, parameters and
 * generic arguments, mostly by forwarding to metadata reader helpers. Type equality comes in two
 * forms: the full comparer, and a nested comparer that treats two class types as equal when they
 * share a definition, whatever their type arguments. Generic substitution runs in two stages,
 * first the owner class's type arguments and then the method's own, and the runtime invocator
 * reuses it to get concrete parameter types. Several accessors cast without checking, so callers
 * must first test the kind with the matching Is method.
 */
using System.Collections.Generic;
using Mono.Debugging.Evaluation.OverloadResolution;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Utils;
using JetBrains.Util;

namespace Mono.Debugging.Win32.OverloadResolution
{
    internal class CorDebuggerEntityProperties : DebuggerEntityProperties<IMetadataType, IMetadataMethod, IMetadataParameter, IMetadataGenericArgument>
    {
        /// <summary>
        /// Sets built here compare with the full comparer, so List&lt;int&gt; and
        /// List&lt;string&gt; stay separate members.
        /// </summary>
        public override ISet<IMetadataType> NewTypeSet()
        {
            return new HashSet<IMetadataType>(MetadataTypeComparer.Instance);
        }

        /// <summary>
        /// Sets built here merge constructed types that share a definition, so List&lt;int&gt; and
        /// List&lt;string&gt; count as one member.
        /// </summary>
        public override ISet<IMetadataType> NewTypeSetIgnoreSubstitution()
        {
            return new HashSet<IMetadataType>(MetadataTypeComparerIgnoreSubstitution.Instance);
        }

        public override bool Equals(IMetadataType t1, IMetadataType t2)
        {
            return MetadataTypeComparer.Instance.Equals(t1, t2);
        }

        /// <summary>
        /// True when both are class types over the same definition, e.g. List&lt;int&gt; against
        /// List&lt;string&gt;; for any other kind it falls back to full equality.
        /// </summary>
        public override bool TypeDefinitionEquals(IMetadataType t1, IMetadataType t2)
        {
            return MetadataTypeComparerIgnoreSubstitution.Instance.Equals(t1, t2);
        }

        public override string GetTypeName(IMetadataType type)
        {
            return type.FormatTypeNameClrStyle();
        }

        public override bool IsImplicitlyConvertibleTo(IMetadataType from, IMetadataType to)
        {
            return from.IsImplicitlyConvertibleTo(to, true);
        }

        public override bool IsSByte(IMetadataType t)
        {
            return MetadataHelpers.IsSByte(t);
        }

        public override bool IsShort(IMetadataType t)
        {
            return MetadataHelpers.IsShort(t);
        }

        public override bool IsInt(IMetadataType t)
        {
            return MetadataHelpers.IsInt(t);
        }

        public override bool IsLong(IMetadataType t)
        {
            return MetadataHelpers.IsLong(t);
        }

        public override bool IsByte(IMetadataType t)
        {
            return MetadataHelpers.IsByte(t);
        }

        public override bool IsUShort(IMetadataType t)
        {
            return MetadataHelpers.IsUShort(t);
        }

        public override bool IsUInt(IMetadataType t)
        {
            return MetadataHelpers.IsUInt(t);
        }

        public override bool IsULong(IMetadataType t)
        {
            return MetadataHelpers.IsULong(t);
        }

        public override bool IsFloat(IMetadataType t)
        {
            return MetadataHelpers.IsFloat(t);
        }

        public override bool IsDouble(IMetadataType t)
        {
            return MetadataHelpers.IsDouble(t);
        }

        public override bool IsDecimal(IMetadataType t)
        {
            return MetadataHelpers.IsDecimal(t);
        }

        public override bool IsChar(IMetadataType t)
        {
            return MetadataHelpers.IsChar(t);
        }

        public override bool IsGenericMethod(IMetadataMethod method)
        {
            return method.IsGeneric();
        }

        public override IMetadataParameter[] GetParameters(IMetadataMethod method)
        {
            return method.Parameters;
        }

        public override IMetadataGenericArgument[] GetMethodGenericParameters(IMetadataMethod method)
        {
            return method.GenericArguments;
        }

        public override IMetadataType GetDeclaringType(IMetadataMethod method)
        {
            return method.DeclaringType.ToClassType();
        }

        public override bool IsParams(IMetadataParameter parameter)
        {
            return parameter.IsParamArray;
        }

        public override IMetadataType GetParameterType(IMetadataParameter parameter)
        {
            return parameter.Type;
        }

        public override IMetadataType GetOpenParameterType(IMetadataMethod method, int index)
        {
            // Returns the parameter type as declared, before any generic substitution; index must
            // lie within the parameter array.
            return method.Parameters[index].Type;
        }

        /// <summary>
        /// Only a class-type owner carries type arguments to substitute; any other owner leaves the
        /// formal type as it is. E.g. for Add(T item) on an owner List&lt;int&gt;, T becomes int.
        /// </summary>
        public override IMetadataType SubstituteClassTypeParameters(ResolutionMethodInfo<IMetadataType, IMetadataMethod> candidate, IMetadataType formalParameterType)
        {
            if (candidate.OwnerType is IMetadataClassType)
                formalParameterType = formalParameterType.SubstituteGenericArguments((IMetadataClassType)candidate.OwnerType);
            return formalParameterType;
        }

        public override IMetadataType SubstituteAllTypeParameters(ResolutionMethodInfo<IMetadataType, IMetadataMethod> candidate, IMetadataType formalParameterType, IMetadataType[] methodTypeArgs)
        {
            formalParameterType = SubstituteClassTypeParameters(candidate, formalParameterType);

            // An empty argument array skips method-level substitution and returns the
            // class-substituted type.
            if (methodTypeArgs.Length == 0)
            {
                return formalParameterType;
            }

            var candidateGenericParameters = candidate.Method.GenericArguments;
            var substitutor = new Dictionary<IMetadataGenericArgument, IMetadataType>(candidate.Method.GenericArguments.Length);
            // Pairs generic parameters with type arguments by index, so methodTypeArgs needs at
            // least as many entries as the method has generic parameters or indexing throws. E.g.
            // for Bar<T, U> with [int, string], T maps to int and U to string.
            for (var j = 0; j < candidateGenericParameters.Length; j++)
                substitutor[candidateGenericParameters[j]] = methodTypeArgs[j];

            return formalParameterType.SubstituteGenericArguments(substitutor);
        }
        
        public override bool IsArrayType(IMetadataType type)
        {
            return type is IMetadataArrayType;
        }

        public override IMetadataType GetArrayElementType(IMetadataType arrayType)
        {
            return ((IMetadataArrayType)arrayType).ElementType;
        }

        public override int GetArrayRank(IMetadataType arrayType)
        {
            return (int)((IMetadataArrayType)arrayType).Rank;
        }

        public override bool IsOptional(IMetadataParameter parameter)
        {
            // A parameter counts as optional exactly when metadata gives it a default value.
            return parameter.HasDefaultValue;
        }

        public override string GetParameterName(IMetadataParameter parameter)
        {
            return parameter.Name;
        }
        
        public override bool IsExplicitImplementation(IMetadataMethod method)
        {
            // Any recorded implemented method marks this method as an explicit implementation.
            return method.ImplementedMethods.Count > 0;
        }

        public override bool IsTypeParameter(IMetadataType type)
        {
            return type is IMetadataGenericArgumentReferenceType;
        }

        /// <summary>
        /// Only references to a generic argument of method kind qualify; the method argument is not
        /// consulted.
        /// </summary>
        public override bool IsMethodTypeParameter(IMetadataType type, IMetadataMethod method)
        {
            var genericArgumentReferenceType = type as IMetadataGenericArgumentReferenceType;
            if (genericArgumentReferenceType == null)
                return false;

            return genericArgumentReferenceType.Argument.Kind == GenericArgumentKind.Method;
        }

        public override uint GetMethodTypeParameterIndex(IMetadataType type, IMetadataMethod method)
        {
            // Unchecked cast, valid only after IsMethodTypeParameter returned true; yields the
            // argument's index among the generic parameters.
            return ((IMetadataGenericArgumentReferenceType)type).Argument.Index;
        }
        
        public override bool IsInterface(IMetadataType type)
        {
            var classType = type as IMetadataClassType;
            if (classType == null)
                return false;

            return classType.IsInterface();
        }

        public override IMetadataType GetBaseType(IMetadataType type)
        {
            return type.GetBaseType();
        }

        /// <summary>
        /// Types that are not class types, such as arrays or pointers, report no interfaces through
        /// a shared empty set.
        /// </summary>
        public override ICollection<IMetadataType> GetInterfaces(IMetadataType type)
        {
            var classType = type as IMetadataClassType;
            if (classType == null)
                return EmptySet<IMetadataType>.InstanceSet;

            return classType.GetInterfaces();
        }

        public override IMetadataGenericArgument[] GetTypeGenericParameters(IMetadataType type)
        {
            // Returns the definition's generic parameters, not this construction's type arguments;
            // throws on anything that is not a class type.
            return ((IMetadataClassType)type).Type.GenericParameters;
        }

        public override bool IsCovariant(IMetadataGenericArgument genericArgument)
        {
            return genericArgument.IsCovariant();
        }

        public override bool IsContravariant(IMetadataGenericArgument genericArgument)
        {
            return genericArgument.IsContravariant();
        }

        public override bool IsPointerType(IMetadataType type)
        {
            return type is IMetadataPointerType;
        }

        public override IMetadataType GetPointerElementType(IMetadataType pointerType)
        {
            return ((IMetadataPointerType)pointerType).Type;
        }

        public override bool IsByRefType(IMetadataType type)
        {
            return type is IMetadataReferenceType;
        }

        public override IMetadataType GetByRefElementType(IMetadataType refType)
        {
            return ((IMetadataReferenceType)refType).Type;
        }

        /// <summary>
        /// Every class type counts as constructed here, including one with no type arguments.
        /// </summary>
        public override bool IsConstructedType(IMetadataType type)
        {
            return type is IMetadataClassType;
        }

        public override IMetadataType[] GetConstructedTypeArguments(IMetadataType constructedType)
        {
            return ((IMetadataClassType)constructedType).Arguments;
        }

        /// <summary>
        /// Recognises IList`1, ICollection`1, IEnumerable`1 and the two read-only forms by fully
        /// qualified name with arity suffix; class types without type arguments or without
        /// resolvable type info are rejected before the name is read.
        /// </summary>
        public override bool IsArrayGenericInterface(IMetadataType type)
        {
            var classType = type as IMetadataClassType;
            if (classType == null)
                return false;

            if (classType.Arguments.Length == 0)
                return false;

            var typeInfo = type.GetTypeInfoForMetadataType();
            if (typeInfo == null)
                return false;

            var fqn = typeInfo.FullyQualifiedName;
            return fqn == "System.Collections.Generic.IList`1" ||
                   fqn == "System.Collections.Generic.ICollection`1" ||
                   fqn == "System.Collections.Generic.IEnumerable`1" ||
                   fqn == "System.Collections.Generic.IReadOnlyList`1" ||
                   fqn == "System.Collections.Generic.IReadOnlyCollection`1";
        }

        public override bool IsNullable(IMetadataType type)
        {
            return MetadataHelpers.IsNullable(type);
        }

        public override IMetadataType GetUnderlyingNullableType(IMetadataType type)
        {
            return MetadataHelpers.GetUnderlyingNullableType(type);
        }

        /// <summary>
        /// A type parameter counts as a reference type only when it has a class constraint, and a
        /// class type counts as one when its definition is not a value type; every other kind
        /// returns false.
        /// </summary>
        public override bool IsReferenceType(IMetadataType type)
        {
            var genericArgumentReferenceType = type as IMetadataGenericArgumentReferenceType;
            if (genericArgumentReferenceType != null)
                return genericArgumentReferenceType.Argument.HasClassConstraint();

            var classType = type as IMetadataClassType;
            if (classType == null)
                return false;

            return !(MetadataHelpers.IsValueType(classType.Type));
        }

        /// <summary>
        /// Equality that ignores type arguments: class types compare by their definition object,
        /// and every other kind by the full comparer.
        /// </summary>
        private class MetadataTypeComparerIgnoreSubstitution : IEqualityComparer<IMetadataType>
        {
            public static readonly MetadataTypeComparerIgnoreSubstitution Instance = new MetadataTypeComparerIgnoreSubstitution();

            public bool Equals(IMetadataType x, IMetadataType y)
            {
                var xClassType = x as IMetadataClassType;
                var yClassType = y as IMetadataClassType;
                if (xClassType == null || yClassType == null)
                    return MetadataTypeComparer.Instance.Equals(x, y);

                return object.Equals(xClassType.Type, yClassType.Type);
            }

            /// <summary>
            /// Hashing follows the same split as Equals, so List&lt;int&gt; and List&lt;string&gt;
            /// get the same hash, as the shared-definition equality requires.
            /// </summary>
            public int GetHashCode(IMetadataType obj)
            {
                var classType = obj as IMetadataClassType;
                if (classType != null)
                    return classType.Type.GetHashCode();

                return MetadataTypeComparer.Instance.GetHashCode(obj);
            }
        }
    }
}
