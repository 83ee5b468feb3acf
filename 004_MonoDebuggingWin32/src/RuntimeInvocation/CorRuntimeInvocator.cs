/*
 * Invokes a method chosen by overload resolution on the debuggee. It rebuilds the owner's runtime
 * type and module, boxes a value-type target, fills omitted trailing arguments from parameter
 * defaults, and converts each argument to its substituted formal type. The function lookup and the
 * call itself sit in a callback handed to CorValue.Create, with the owner's type arguments and the
 * method's type arguments joined into one array.
 */
using System;
using System.Linq;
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
        /// <summary>
        /// Substitutes generic parameters in the selected method's parameter types, both for
        /// conversion targets and for typed null defaults.
        /// </summary>
        private readonly CorDebuggerEntityProperties entityProperties;

        internal CorRuntimeInvocator(CorObjectAdaptor adapter, CorDebuggerEntityProperties entityProperties)
            : base(adapter)
        {
            this.entityProperties = entityProperties;
        }

        /// <summary>
        /// Exposes the base adapter as the CorObjectAdaptor type the constructor receives.
        /// </summary>
        public new CorObjectAdaptor Adapter
        {
            get { return (CorObjectAdaptor)base.Adapter; }
        }

        public override InvocationResult<ICorValue> RuntimeInvoke(CorEvaluationContext ctx, InvocationInfo<ICorValue> invocationInfo)
        {
            var result = (ResolutionResult<IMetadataType, IMetadataMethod>)invocationInfo.ResolutionResult;
            // Only a successful resolution has a selected candidate and method type arguments to
            // use.
            if (!result.IsSuccess())
                throw new InvalidOperationException("Invalid resolution result");

            var method = result.SelectedCandidate.Method;
            var ownerType = Adapter.MetadataBinder.ToDebuggerType(ctx, result.SelectedCandidate.OwnerType);
            var module = ownerType.GetCorTypeModule(ctx);
            // Only the owner's type parameters are taken here; the method's type arguments are
            // built separately and appended at the call.
            var typeGenericArguments = ownerType.TypeParametersOnlyObject();
            var typeGenericMetadataArguments = typeGenericArguments.ConstructMetadataTypes(ctx.Session);
            var corMethodGenericArguments = result.MethodTypeArguments.ConstructCorTypes(Adapter.EmptyTypeArray, Adapter.EmptyTypeArray, ctx);

            var target = invocationInfo.This;
            // A value-type receiver is boxed before it is used as the call target.
            if (target != null && Adapter.IsValueType(ctx, target))
                target = target.Box(Adapter, ctx);

            var methodParameters = method.Parameters;
            var parameterTypes = methodParameters
                .Select(parameter => entityProperties.SubstituteAllTypeParameters(result.SelectedCandidate, parameter.Type, result.MethodTypeArguments))
                .ToArray();

            var argValues = invocationInfo.Arguments.ToArray();
            // When fewer arguments than parameters were supplied, the remaining slots come from
            // default values; e.g. M(int a, int b = 5) called with one argument gets 5 in slot 1.
            // A missing argument whose parameter has no default aborts with an exception.
            if (methodParameters.Length > argValues.Length)
            {
                var suppliedArgValues = argValues;
                argValues = new ICorValue[methodParameters.Length];
                Array.Copy(suppliedArgValues, argValues, suppliedArgValues.Length);

                for (var i = suppliedArgValues.Length; i < argValues.Length; i++)
                {
                    var parameter = methodParameters[i];
                    if (!parameter.HasDefaultValue)
                    {
                        throw new InvalidOperationException(
                            "Supplied count of arguments is less than method parameter count");
                    }
                    var defaultValue = parameter.GetDefaultValue();
                    ICorValue defaultValueObj;
                    // A null default, such as string s = null, becomes a null value of the
                    // parameter's substituted runtime type.
                    if (defaultValue == null)
                    {
                        var defaultValueType = entityProperties.SubstituteAllTypeParameters(result.SelectedCandidate, parameterTypes[i], result.MethodTypeArguments);
                        var defaultDebuggerType = defaultValueType.ConstructCorType(ctx);
                        defaultValueObj = Adapter.CreateNullValue(ctx, defaultDebuggerType);
                    }
                    else
                    {
                        defaultValueObj = Adapter.CreateValue(ctx, defaultValue);
                    }
                    argValues[i] = defaultValueObj;
                }
            }

            // Each argument is first converted against the owner's and method's generic arguments,
            // then given a numeric conversion to the formal type if needed.
            for (var i = 0; i < methodParameters.Length; i++)
            {
                var argValue = argValues[i];
                var formal = parameterTypes[i];
                argValue = Adapter.ConvertArgIfNeeded(ctx, argValue, formal, typeGenericMetadataArguments, result.MethodTypeArguments);
                argValue = Adapter.ConvertNumericArgIfNeeded(ctx, argValue, formal);
                argValues[i] = argValue;
            }

            var value = CorValue.Create(
                () =>
                {
                    var function = module.GetFunctionFromToken(method.Token.Value);
                    var corArgs = new ICorDebugValue[argValues.Length];
                    for (var i = 0; i < corArgs.Length; i++)
                    {
                        corArgs[i] = argValues[i].Value;
                    }
                    // Owner type arguments come before method type arguments in the combined
                    // array, and a null target is passed on as null.
                    return ctx.RuntimeInvoke(
                        CorMethodCall.FunctionOrClass.FromFunction(function),
                        typeGenericArguments.Concat(corMethodGenericArguments).ToArray(),
                        target == null ? null : target.Value,
                        corArgs);
                });

            return new InvocationResult<ICorValue>(value);
        }
    }
}
