/*
 * Invokes a resolved method in the debuggee for the Cor backend. It takes the selected candidate
 * from overload resolution and maps its owner type to a runtime type to find the module and type
 * arguments. It then boxes a value-type receiver, fills missing trailing arguments from parameter
 * defaults and converts each argument to its parameter type. Finally it wraps the function lookup
 * and call in a delegate handed to CorValue.Create.
 */
using System;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Metadata.Reader.API;
using JetBrains.Util;
using Mono.Debugging.Evaluation;
using Mono.Debugging.Evaluation.OverloadResolution;
using Mono.Debugging.Evaluation.RuntimeInvocation;
using Mono.Debugging.Win32.OverloadResolution;

namespace Mono.Debugging.Win32.RuntimeInvocation
{
  public class CorRuntimeInvocator : RuntimeInvocator<CorEvaluationContext, ICorDebugType, ICorValue>
  {
    [NotNull]
    private readonly CorDebuggerEntityProperties entityProperties;

    internal CorRuntimeInvocator([NotNull] CorObjectAdaptor adapter, [NotNull] CorDebuggerEntityProperties entityProperties)
      : base(adapter)
    {
      this.entityProperties = entityProperties;
    }

    public new CorObjectAdaptor Adapter
    {
      get { return (CorObjectAdaptor)base.Adapter; }
    }


    public override InvocationResult<ICorValue> RuntimeInvoke(CorEvaluationContext ctx, InvocationInfo<ICorValue> invocationInfo)
    {
      // The cast throws if the result is of another kind, and an unsuccessful resolution is
      // rejected before anything is evaluated.
      ResolutionResult<IMetadataType, IMetadataMethod> resolutionResult = (ResolutionResult<IMetadataType, IMetadataMethod>)invocationInfo.ResolutionResult;
      if (!resolutionResult.IsSuccess())
        throw new InvalidOperationException("Invalid resolution result");
      ResolutionMethodInfo<IMetadataType, IMetadataMethod> selectedCandidate = resolutionResult.SelectedCandidate;
      IMetadataMethod method = selectedCandidate.Method;
      IMetadataType ownerType = selectedCandidate.OwnerType;
      ICorDebugType ownerCorType = Adapter.MetadataBinder.ToDebuggerType(ctx, ownerType);
      ICorDebugModule module = ownerCorType.GetCorTypeModule(ctx);
      ICorDebugType[] typeGenericArguments = ownerCorType.TypeParametersOnlyObject();
      IMetadataType[] typeGenericMetadataArguments = CorMetadataUtil.ConstructMetadataTypes(typeGenericArguments, ctx.Session);
      var corMethodGenericArguments = CorMetadataUtil.ConstructCorTypes(resolutionResult.MethodTypeArguments, Adapter.EmptyTypeArray, Adapter.EmptyTypeArray, ctx);
      ICorValue target = invocationInfo.This;
      // A value-type receiver is boxed, while a null target stays null and is passed to the call
      // as a null this.
      if (target != null && Adapter.IsValueType(ctx, target))
        target = target.Box(Adapter, ctx);
      IMetadataParameter[] parameters = method.Parameters;
      // Both type and method type parameters are substituted, so the conversions below target
      // concrete parameter types.
      IMetadataType[] parameterTypes = parameters.Select(parameter => entityProperties.SubstituteAllTypeParameters(resolutionResult.SelectedCandidate, parameter.Type, resolutionResult.MethodTypeArguments)).ToArray();
      var argValues = invocationInfo.Arguments.ToArray();
      // Add default values if needed.
      if (parameters.Length > argValues.Length)
      {
        var oldArgValues = argValues;
        argValues = new ICorValue[parameters.Length];
        Array.Copy(oldArgValues, argValues, oldArgValues.Length);
        // Example: with three parameters and one argument, slots 1 and 2 are filled from defaults,
        // and a missing slot whose parameter has no default throws.
        for (int i = oldArgValues.Length; i < argValues.Length; i++)
        {
          var parameter = parameters[i];
          if (!parameter.HasDefaultValue)
            throw new InvalidOperationException("Supplied count of arguments is less than method parameter count");
          object defaultValue = parameter.GetDefaultValue();
          ICorValue defaultValueCorValue;
          // A null default becomes a typed null value of the substituted parameter type instead of
          // an untyped value.
          if (defaultValue == null)
          {
            var defaultValueMetadataType =
              entityProperties.SubstituteAllTypeParameters(resolutionResult.SelectedCandidate,
                                                           parameterTypes[i],
                                                           resolutionResult.MethodTypeArguments);
            ICorDebugType defaultValueCorType = CorMetadataUtil.ConstructCorType(defaultValueMetadataType, ctx);
            defaultValueCorValue = Adapter.CreateNullValue(ctx, defaultValueCorType);
          }
          else
          {
            defaultValueCorValue = Adapter.CreateValue(ctx, defaultValue);
          }
          argValues[i] = defaultValueCorValue;
        }
      }

      // Each argument goes through general conversion toward its parameter type, then numeric
      // conversion. Arguments beyond the parameter count are left unconverted.
      for (int i = 0; i < parameters.Length; i++)
      {
        ICorValue arg = argValues[i];
        IMetadataType parameterType = parameterTypes[i];

        arg = Adapter.ConvertArgIfNeeded(ctx, arg, parameterType, typeGenericMetadataArguments, resolutionResult.MethodTypeArguments);
        arg = Adapter.ConvertNumericArgIfNeeded(ctx, arg, parameterType);
        argValues[i] = arg;
      }

      // The function lookup by token and the runtime call run inside this delegate, using the
      // values captured above.
      var resultEvaluationValue = CorValue.Create(
        () =>
        {
          var function = module.GetFunctionFromToken(method.Token.Value);
          var argCorValues = new ICorDebugValue[argValues.Length];
          for (int i = 0; i < argCorValues.Length; i++)
          {
            ICorValue arg = argValues[i];
            argCorValues[i] = arg.Value;
          }

          // Owner type arguments come first and the method's own type arguments follow, so the
          // combined list must keep that order.
          return ctx.RuntimeInvoke(CorMethodCall.FunctionOrClass.FromFunction(function), typeGenericArguments.Concat(corMethodGenericArguments).ToArray(),
            target == null ? null : target.Value, argCorValues);
        });
      return new InvocationResult<ICorValue> (resultEvaluationValue);
    }
  }
}
