/*
 * Converts types in both directions between the debugger's runtime types and metadata types for
 * the expression evaluator: runtime types map to metadata through the context's session, and
 * metadata types are built back into runtime types through the context itself.
 */
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Metadata.Reader.API;
using Mono.Debugging.Evaluation;
using Mono.Debugging.Win32.OverloadResolution;

namespace Mono.Debugging.Win32.Metadata
{
    public class CorDebuggerMetadataBinder : IDebuggerMetadataBinder<CorEvaluationContext, ICorDebugType, IMetadataType>
    {
        public IMetadataType ToMetadataType(CorEvaluationContext context, ICorDebugType type)
        {
            return type.GetMetadataType(context.Session);
        }

        public ICorDebugType ToDebuggerType(CorEvaluationContext context, IMetadataType metadataType)
        {
            return metadataType.ConstructCorType(context);
        }
    }
}
