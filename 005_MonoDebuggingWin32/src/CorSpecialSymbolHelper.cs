/*
 * Supplies the Win32 debugger's side of a generic special-symbol helper. Type, field and local
 * names, and whether a type is public, come straight from metadata. A hoisted state-machine
 * field's scope is checked against the current IL offset of the frame held by the evaluation
 * context.
 */
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Interop.WinApi;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Reader.Impl.CustomDebugInformation;
using Mono.Debugging.Client.ManagedSymbols;
using Mono.Debugging.Evaluation;

namespace Mono.Debugging.Win32
{
  public class CorSpecialSymbolHelper : SpecialSymbolHelper<CorEvaluationContext, IMetadataTypeInfo, IMetadataField, IManagedLocalVariable>
  {
    public bool IsGeneratedType(IMetadataType type)
    {
      IMetadataTypeInfo typeInfo = type.GetTypeInfoForMetadataType();
      if (typeInfo == null)
        return false;
      return IsGeneratedType(typeInfo);
    }

    /// <summary>
    /// Returns true whenever the scope can't be checked, so the field stays visible rather than
    /// hidden. That covers a non-IL frame, a failed GetIP, an IP with no info or an unmapped
    /// address, no symbol method, no hoisted-scope data, and an index past the scope table.
    /// </summary>
    protected override unsafe bool FieldScopeMatchesCurrentIP(CorEvaluationContext ctx, int fieldScopeIndex0Based)
    {
      ICorDebugFrame managedFrame = ctx.Frame;
      var ilFrame = managedFrame as ICorDebugILFrame;
      if (ilFrame == null)
        return true;

      CorDebugMappingResult mappingResult;
      uint ip;
      if (HResultHelpers.FAILED(ilFrame.GetIP(&ip, &mappingResult)))
        return true;

      if (mappingResult == CorDebugMappingResult.MAPPING_NO_INFO
          || mappingResult == CorDebugMappingResult.MAPPING_UNMAPPED_ADDRESS)
        return true;

      var method = CorSymbolUtil.GetSymbolMethod(managedFrame.GetFunction(), ctx.Session, false);
      if (method == null)
        return true;

      StateMachineHoistedLocalScopesData localScopesData = method.StateMachineHoistedLocalScopes;
      if (localScopesData == null || fieldScopeIndex0Based >= localScopesData.Scopes.Length)
        return true;

      var scope = localScopesData.Scopes[fieldScopeIndex0Based];
      // Both ends are inclusive: for a scope of 10..20, an IP of 20 matches and 21 does not.
      return (long)ip >= scope.StartOffset && (long)ip <= scope.EndOffset;
    }

    public override bool IsPublicType(IMetadataTypeInfo type)
    {
      return type.IsPublic;
    }

    public override string GetTypeName(IMetadataTypeInfo type)
    {
      return type.Name;
    }

    public override string GetFieldName(IMetadataField field)
    {
      return field.Name;
    }

    public override string GetLocalName(IManagedLocalVariable local)
    {
      return local.Name;
    }
  }
}
