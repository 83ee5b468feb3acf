/*
 * Converts between runtime debugger types and metadata types in both directions by delegating to
 * CorMetadataUtil. The lookup uses the context's session for one direction and the whole context
 * for the other.
 */
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Metadata.Reader.API;
using Mono.Debugging.Evaluation;

namespace Mono.Debugging.Win32.Metadata
{
  public class CorDebuggerMetadataBinder : IDebuggerMetadataBinder<CorEvaluationContext, ICorDebugType, IMetadataType>
  {
    public IMetadataType ToMetadataType(CorEvaluationContext context, ICorDebugType type)
    {
      return CorMetadataUtil.GetMetadataType(type, context.Session);
    }

    public ICorDebugType ToDebuggerType(CorEvaluationContext context, IMetadataType metadataType)
    {
      return CorMetadataUtil.ConstructCorType(metadataType, context);
    }
  }
}
