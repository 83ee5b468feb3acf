/*
 * Translates between the debugger's runtime type objects (ICorDebugType, ICorDebugClass,
 * ICorDebugFunction) and the metadata reader's IMetadataType model, in both directions.
 * GetMetadataType walks a runtime type recursively by element type. It builds pointer, by-ref and
 * array types from their first type parameter, and class types from the class's typedef token.
 * When the session has no metadata for a module, it falls back to an undecoded type.
 * ConstructCorType goes the other way: it rebuilds types in the app domain of the evaluation
 * context's current function and replaces generic parameter references by index from
 * caller-supplied type and method argument arrays. The remaining helpers unwrap by-ref and pointer
 * wrappers, locate a runtime type's module or class, and read tokens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains;
using JetBrains.Annotations;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Interop.WinApi;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Utils;
using JetBrains.UI.Interop;
using JetBrains.Util;
using JetBrains.Util.Interop;
using JetBrains.Util.Logging;

namespace Mono.Debugging.Win32
{
  public static class CorMetadataUtil
  {
    /// <summary>
    /// Primitive-like element types, string and object resolve through the loader's well-known
    /// types. Wrapper types recurse on their first type parameter, so an int*[] resolves as
    /// SZARRAY, then PTR, then I4. A failing COM call in a branch asserts through HResultsEx.
    /// </summary>
    [NotNull]
    public static unsafe IMetadataType GetMetadataType([NotNull] this ICorDebugType type, [NotNull] CorDebuggerSession session)
    {
      if (type == null)
        throw new ArgumentNullException("type");
      if (session == null)
        throw new ArgumentNullException("session");
      CorElementType corElementType = type.Type();
      // The switch compares the value as ElementType, so each case matches the CorElementType with
      // the same numeric value.
      ElementType elementType = (ElementType) corElementType;
      switch (elementType)
      {
        // END marks the end of a signature rather than a type, so it is rejected.
        case ElementType.E_T_END:
          throw new InvalidOperationException(StringEx.FormatEx("Invalid element type {0}", elementType));
        case ElementType.E_T_VOID:
        case ElementType.E_T_BOOLEAN:
        case ElementType.E_T_CHAR:
        case ElementType.E_T_I1:
        case ElementType.E_T_U1:
        case ElementType.E_T_I2:
        case ElementType.E_T_U2:
        case ElementType.E_T_I4:
        case ElementType.E_T_U4:
        case ElementType.E_T_I8:
        case ElementType.E_T_U8:
        case ElementType.E_T_R4:
        case ElementType.E_T_R8:
        case ElementType.E_T_STRING:
        case ElementType.E_T_TYPEDBYREF:
        case ElementType.E_T_I:
        case ElementType.E_T_U:
        case ElementType.E_T_OBJECT:
          return (IMetadataType) MetadataTypeFactory.CreateClassType(session.MetadataStorage.Loader.GetWellKnownType(elementType));
        case ElementType.E_T_PTR:
          ICorDebugType pointedType;
          HResultsEx.AssertSucceeded(type.GetFirstTypeParameter(out pointedType), "Could not get the First Type Parameter of a Type.");
          return (IMetadataType) MetadataTypeFactory.CreatePointerType(pointedType.GetMetadataType(session));
        case ElementType.E_T_BYREF:
          ICorDebugType referencedType;
          HResultsEx.AssertSucceeded(type.GetFirstTypeParameter(out referencedType), "Could not get the First Type Parameter of a Type.");
          return (IMetadataType) MetadataTypeFactory.CreateReferenceType(referencedType.GetMetadataType(session));
        case ElementType.E_T_VALUETYPE:
        case ElementType.E_T_CLASS:
          // Class and value types resolve through their ICorDebugClass token. TypeParameters(true)
          // supplies the generic instantiation, which the class overload converts recursively.
          ICorDebugClass classType = type.GetClass();
          return classType.GetMetadataType(session, type.TypeParameters(true));
        case ElementType.E_T_SZARRAY:
          ICorDebugType szArrayElementType;
          HResultsEx.AssertSucceeded(type.GetFirstTypeParameter(out szArrayElementType), "Could not get the First Type Parameter of a Type.");
          return (IMetadataType) MetadataTypeFactory.CreateArrayType(szArrayElementType.GetMetadataType(session));
        case ElementType.E_T_ARRAY:
          uint rank;
          HResultsEx.AssertSucceeded(type.GetRank(&rank), "Could not get the Rank of a Type.");
          // Only the rank is read from the runtime type. Every dimension gets size 1 and lower
          // bound 0, so a rank-2 array always yields sizes {1,1} and bounds {0,0}.
          uint[] sizes = new uint[(int) rank];
          int[] lowerBounds = new int[(int) rank];
          for (int index = 0; index < rank; ++index)
          {
            sizes[index] = 1U;
            lowerBounds[index] = 0;
          }
          ICorDebugType arrayElementType;
          HResultsEx.AssertSucceeded(type.GetFirstTypeParameter(out arrayElementType), "Could not get the First Type Parameter of a Type.");
          return (IMetadataType) MetadataTypeFactory.CreateArrayType(arrayElementType.GetMetadataType(session), rank, sizes, lowerBounds);
        default:
          throw new InvalidOperationException(StringEx.FormatEx("Should not get {0} there", elementType));
      }
    }

    /// <summary>
    /// Runtime-enum overload that casts to ElementType and delegates.
    /// </summary>
    public static bool IsCoreLibElementType(this CorElementType corElementType)
    {
      return ((ElementType) corElementType).IsCoreLibElementType();
    }

    /// <summary>
    /// Unlike the well-known list in GetMetadataType, this set also includes ARRAY and SZARRAY.
    /// GetCorTypeModule uses it to send such types to the core-library module.
    /// </summary>
    public static bool IsCoreLibElementType(this ElementType elementType)
    {
      switch (elementType)
      {
        case ElementType.E_T_BOOLEAN:
        case ElementType.E_T_CHAR:
        case ElementType.E_T_I1:
        case ElementType.E_T_U1:
        case ElementType.E_T_I2:
        case ElementType.E_T_U2:
        case ElementType.E_T_I4:
        case ElementType.E_T_U4:
        case ElementType.E_T_I8:
        case ElementType.E_T_U8:
        case ElementType.E_T_R4:
        case ElementType.E_T_R8:
        case ElementType.E_T_STRING:
        case ElementType.E_T_ARRAY:
        case ElementType.E_T_TYPEDBYREF:
        case ElementType.E_T_SZARRAY:
        case ElementType.E_T_I:
        case ElementType.E_T_U:
        case ElementType.E_T_OBJECT:
        case ElementType.E_T_VOID:
          return true;
        default:
          return false;
      }
    }

    /// <summary>
    /// When the module has metadata, the class's typedef token is resolved to type info. A null or
    /// empty argument array gives a plain class type; otherwise each argument is converted
    /// recursively. The session is used without a null check, unlike typeclass.
    /// </summary>
    [NotNull]
    public static unsafe IMetadataType GetMetadataType(this ICorDebugClass typeclass, [NotNull] CorDebuggerSession session, [CanBeNull] ICorDebugType[] maybeTypeArgs)
    {
      if (typeclass == null)
        throw new ArgumentNullException("typeclass");
      // This is null when the session holds no metadata for the module, which leads to the
      // undecoded fallback below.
      IMetadataAssemblyInternals metadataForModule = session.GetMetadataForModule(typeclass.GetModule());
      if (metadataForModule != null)
      {
        uint mdTypeDef;
        HResultsEx.AssertSucceeded(typeclass.GetToken(&mdTypeDef), "Could not get the mdTypeDef Token of a Class.");
        IMetadataTypeInfo typeInfo = ((IMetadataAssembly) metadataForModule).GetTypeInfoFromToken(new MetadataToken(mdTypeDef));
        if (CollectionUtil.IsNullOrEmpty<ICorDebugType>((ICollection<ICorDebugType>) maybeTypeArgs))
          return (IMetadataType) MetadataTypeFactory.CreateClassType(typeInfo);
        List<IMetadataType> metadataTypeList = new List<IMetadataType>();
        foreach (ICorDebugType type in maybeTypeArgs)
          metadataTypeList.Add(type.GetMetadataType(session));
        return (IMetadataType) MetadataTypeFactory.CreateClassType(typeInfo, metadataTypeList.ToArray());
      }
      return (IMetadataType) MetadataTypeFactory.CreateUndecodedType();
    }

    /// <summary>
    /// Resolves the function's method token in its module's metadata. Returns null when the session
    /// has no metadata for that module, and asserts if GetToken fails.
    /// </summary>
    public static unsafe MethodSpecification GetMethodInfo(this ICorDebugFunction func, CorDebuggerSession session)
    {
      ICorDebugModule module = func.GetModule();
      IMetadataAssemblyInternals metadataForModule = session.GetMetadataForModule(module);
      if (metadataForModule == null)
        return null;
      uint token;
      HResultsEx.AssertSucceeded(func.GetToken(&token));
      return metadataForModule.GetMethodFromToken(new MetadataToken(token));
    }

    [NotNull]
    public static ICorDebugType ConstructCorType([NotNull] this IMetadataType type, [NotNull] CorEvaluationContext ctx)
    {
      // With empty substitution arrays, any generic parameter reference inside the type throws,
      // because every index is at least the length 0.
      return type.ConstructCorType(new ICorDebugType[0], new ICorDebugType[0], ctx);
    }

    /// <summary>
    /// Recurses through element, pointee and generic-argument types. Generic parameter references
    /// are replaced from typeTypeArgs or methodTypeArgs by index. For example, List&lt;T&gt; with
    /// typeTypeArgs {int} maps T (type index 0) to int and builds List&lt;int&gt;.
    /// </summary>
    [NotNull]
    public static ICorDebugType ConstructCorType([NotNull] this IMetadataType type, ICorDebugType[] typeTypeArgs, ICorDebugType[] methodTypeArgs, [NotNull] CorEvaluationContext ctx)
    {
      if (type == null)
        throw new ArgumentNullException("type");
      if (ctx == null)
        throw new ArgumentNullException("ctx");
      // Every constructed type comes from the app domain that owns the module of the context's
      // current function.
      ICorDebugAppDomain appDomain = ctx.Function.GetModule().GetAssembly().GetAppDomain();
      if (type is IMetadataArrayType)
      {
        IMetadataArrayType arrayType = (IMetadataArrayType) type;
        ICorDebugAppDomain2 corDebugAppDomain2 = appDomain.QueryInteface<ICorDebugAppDomain2>();
        ICorDebugType pElementType = arrayType.ElementType.ConstructCorType(typeTypeArgs, methodTypeArgs, ctx);
        // Rank 1 becomes a single-dimension vector (SZARRAY); rank 2 or more becomes a general
        // ARRAY with that rank.
        CorElementType arrayKind = arrayType.Rank > 1U ? CorElementType.E_T_ARRAY : CorElementType.E_T_SZARRAY;
        uint rank = arrayType.Rank;
        ICorDebugType ppType;
        HResultsEx.AssertSucceeded(corDebugAppDomain2.GetArrayOrPointerType(arrayKind, rank, pElementType, out ppType), StringEx.FormatEx("Could not create array cor type for {0}", type));
        return ppType;
      }
      if (type is IMetadataPointerType)
      {
        IMetadataPointerType pointerType = (IMetadataPointerType) type;
        ICorDebugAppDomain2 pointerAppDomain2 = appDomain.QueryInteface<ICorDebugAppDomain2>();
        ICorDebugType pElementType = pointerType.Type.ConstructCorType(typeTypeArgs, methodTypeArgs, ctx);
        ICorDebugType ppType;
        // Pointers and by-ref types pass rank 0, since GetArrayOrPointerType uses the rank only
        // for arrays.
        HResultsEx.AssertSucceeded(pointerAppDomain2.GetArrayOrPointerType(CorElementType.E_T_PTR, 0U, pElementType, out ppType), StringEx.FormatEx("Could not create pointer cor type for {0}", type));
        return ppType;
      }
      if (type is IMetadataReferenceType)
      {
        IMetadataReferenceType metadataReferenceType = (IMetadataReferenceType) type;
        ICorDebugAppDomain2 referenceAppDomain2 = appDomain.QueryInteface<ICorDebugAppDomain2>();
        ICorDebugType pElementType = metadataReferenceType.Type.ConstructCorType(typeTypeArgs, methodTypeArgs, ctx);
        ICorDebugType ppType;
        HResultsEx.AssertSucceeded(referenceAppDomain2.GetArrayOrPointerType(CorElementType.E_T_BYREF, 0U, pElementType, out ppType), StringEx.FormatEx("Could not create ref cor type for {0}", type));
        return ppType;
      }
      if (type is IMetadataFunctionPointerType)
        throw new NotSupportedException("Function pointers not supported");
      if (type is IMetadataClassType)
      {
        IMetadataTypeInfo typeInfo = ((IMetadataClassType) type).Type;
        // The first app-domain module whose metadata is the type's own assembly is used. A
        // core-library type also matches any module named as the runtime core library, even if the
        // metadata assembly object differs.
        foreach (CorDebuggerSession.ModuleInfo moduleInfo in ctx.Session.GetModules(appDomain))
        {
          IMetadataAssemblyInternals metadataForModule = ctx.Session.MetadataStorage.GetMetadataForModule(moduleInfo.Module);
          if (metadataForModule == typeInfo.Assembly || MetadataEx.IsRuntimeCoreLibAssembly(moduleInfo.Module.GetName()) && MetadataEx.IsRuntimeCoreLibType(type))
          {
            ICorDebugModule module = moduleInfo.Module;
            ICorDebugClass ppClass;
            // The type info's token is treated as a typedef token of the matched module.
            HResultsEx.AssertSucceeded(module.GetClassFromToken((uint) typeInfo.Token.Value, out ppClass), StringEx.FormatEx("Could not get class for type info {0}", typeInfo));
            // Generic arguments are converted recursively with the same substitution arrays, so a
            // nested T keeps mapping to the caller's arguments.
            IMetadataType[] genericArgumentsForType = MetadataEx.GetGenericArgumentsForType(type);
            ICorDebugType[] rgpTypeArgs = new ICorDebugType[genericArgumentsForType.Length];
            for (int index = 0; index < genericArgumentsForType.Length; ++index)
            {
              IMetadataType genericArgument = genericArgumentsForType[index];
              rgpTypeArgs[index] = genericArgument.ConstructCorType(typeTypeArgs, methodTypeArgs, ctx);
            }
            // The value-type flag from metadata picks VALUETYPE or CLASS as the parameterized
            // type's kind.
            return ppClass.GetParameterizedType(MetadataHelpers.IsValueType(typeInfo) ? CorElementType.E_T_VALUETYPE : CorElementType.E_T_CLASS, (IList<ICorDebugType>) rgpTypeArgs);
          }
        }
        // This is reached when no loaded module in the app domain matches the type's assembly.
        throw new InvalidOperationException(StringEx.FormatEx("Could not find module for type {0}", typeInfo));
      }
      if (!(type is IMetadataGenericArgumentReferenceType))
        throw new NotSupportedException(StringEx.FormatEx("Could not create cor type because metadata type {0} is not supported", type));
      IMetadataGenericArgumentReferenceType argumentReferenceType = (IMetadataGenericArgumentReferenceType) type;
      // Method parameters index methodTypeArgs and type parameters index typeTypeArgs. For
      // example, index 1 with only one method argument throws below instead of reading out of
      // range.
      int argumentIndex = (int) argumentReferenceType.Argument.Index;
      if (argumentReferenceType.Argument.Kind == GenericArgumentKind.Method)
      {
        if (methodTypeArgs.Length <= argumentIndex)
          throw new InvalidOperationException(string.Format("Cannot substitute generic method parameter with index {0} because method substitution has only {1} types", argumentIndex, methodTypeArgs.Length));
        return methodTypeArgs[argumentIndex];
      }
      if (typeTypeArgs.Length <= argumentIndex)
        throw new InvalidOperationException(string.Format("Cannot substitute generic type parameter with index {0} because type substitution has only {1} types", argumentIndex, typeTypeArgs.Length));
      return typeTypeArgs[argumentIndex];
    }

    /// <summary>
    /// Converts element by element with shared substitutions. The first element that cannot be
    /// constructed throws, and no partial array is returned.
    /// </summary>
    public static ICorDebugType[] ConstructCorTypes(this IMetadataType[] metadataTypes, ICorDebugType[] typeTypeArgs, ICorDebugType[] methodTypeArgs, CorEvaluationContext ctx)
    {
      ICorDebugType[] corDebugTypeArray = new ICorDebugType[metadataTypes.Length];
      for (int index = 0; index < metadataTypes.Length; ++index)
        corDebugTypeArray[index] = metadataTypes[index].ConstructCorType(typeTypeArgs, methodTypeArgs, ctx);
      return corDebugTypeArray;
    }

    /// <summary>
    /// Inverse of ConstructCorTypes, converting each runtime type through GetMetadataType with the
    /// session.
    /// </summary>
    public static IMetadataType[] ConstructMetadataTypes(this ICorDebugType[] corDebugTypes, CorDebuggerSession session)
    {
      IMetadataType[] metadataTypeArray = new IMetadataType[corDebugTypes.Length];
      for (int index = 0; index < corDebugTypes.Length; ++index)
        metadataTypeArray[index] = corDebugTypes[index].GetMetadataType(session);
      return metadataTypeArray;
    }

    /// <summary>
    /// After one wrapper layer is removed, the class's own module is used when GetClass and
    /// GetModule both succeed. Otherwise, core-library element types map to the core-library module
    /// of the context's app domain. Types whose metadata has no type info or no assembly also map
    /// there, and anything else throws.
    /// </summary>
    public static ICorDebugModule GetCorTypeModule([NotNull] this ICorDebugType type, [NotNull] CorEvaluationContext ctx)
    {
      if (type == null)
        throw new ArgumentNullException("type");
      if (ctx == null)
        throw new ArgumentNullException("ctx");
      // Only one layer is removed, so for int** the module is looked up for int*.
      type = type.UnwrapType();
      ICorDebugClass ppClass;
      ICorDebugModule ppModule;
      if (HResultHelpers.SUCCEEDED(type.GetClass(out ppClass)) && HResultHelpers.SUCCEEDED(ppClass.GetModule(out ppModule)))
        return ppModule;
      CorElementType corElementType = type.Type();
      ICorDebugAppDomain appDomain = ctx.Function.GetModule().GetAssembly().GetAppDomain();
      if (corElementType.IsCoreLibElementType())
        return ctx.Session.GetCoreLibModule(appDomain).Module;
      IMetadataTypeInfo typeInfo = MetadataEx.GetTypeInfoForMetadataType(type.GetMetadataType(ctx.Session));
      if (typeInfo == null || typeInfo.Assembly == null)
        return ctx.Session.GetCoreLibModule(appDomain).Module;
      throw new InvalidOperationException(StringEx.FormatEx("Failed to get module for type {0}", typeInfo));
    }

    [NotNull]
    public static ICorDebugType UnwrapType([NotNull] this ICorDebugType type)
    {
      // Exactly one BYREF or PTR layer is stripped. Any other type is returned unchanged.
      if (type.Type() == CorElementType.E_T_BYREF || type.Type() == CorElementType.E_T_PTR)
      {
        ICorDebugType innerType;
        HResultsEx.AssertSucceeded(type.GetFirstTypeParameter(out innerType));
        return innerType;
      }
      return type;
    }

    /// <summary>
    /// Tries GetClass on the unwrapped type first. If that fails, it finds the class through the
    /// type info's token in the module reported by GetCorTypeModule. It throws when no type info or
    /// token exists.
    /// </summary>
    [NotNull]
    public static ICorDebugClass GetCorTypeClass([NotNull] this ICorDebugType type, [NotNull] CorEvaluationContext ctx)
    {
      type = type.UnwrapType();
      ICorDebugClass ppClass;
      if (!HResultHelpers.SUCCEEDED(type.GetClass(out ppClass)))
      {
        IMetadataTypeInfo typeInfoForMetadataType = MetadataEx.GetTypeInfoForMetadataType(type.GetMetadataType(ctx.Session));
        if (typeInfoForMetadataType == null)
          throw new ArgumentException("Cannot get type info for ICorDebugType");
        MetadataToken token = typeInfoForMetadataType.Token;
        if (token.IsNil)
          throw new InvalidOperationException("Could not get class for type because its type info doesn't have metadata token");
        ICorDebugModule corTypeModule = type.GetCorTypeModule(ctx);
        HResultsEx.AssertSucceeded(corTypeModule.GetClassFromToken((uint) typeInfoForMetadataType.Token.Value, out ppClass), "GetClassFromToken()");
      }
      return ppClass;
    }

    /// <summary>
    /// A failed GetToken yields MetadataToken.Nil instead of an exception, so callers must check
    /// IsNil.
    /// </summary>
    public static unsafe MetadataToken GetMetadataToken([NotNull] this ICorDebugModule module)
    {
      if (module == null)
        throw new ArgumentNullException("module");
      uint mdToken;
      if (HResultHelpers.FAILED(module.GetToken(&mdToken)))
        return MetadataToken.Nil;
      return new MetadataToken(mdToken);
    }

    /// <summary>
    /// Shared empty array, so callers need not allocate a new one each time.
    /// </summary>
    public static readonly IMetadataType[] EmptyMetadataTypes = EmptyArray<IMetadataType>.Instance;
  }
}
