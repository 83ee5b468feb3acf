/*
 * Builds value references for the Cor evaluation backend, both `this` references and field
 * references. Every reference it creates receives the adaptor passed to the constructor, so they
 * all work through the same object adaptor.
 */
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Metadata.Reader.API;
using Mono.Debugging.Backend;
using Mono.Debugging.Client;
using Mono.Debugging.Evaluation;

namespace Mono.Debugging.Win32
{
  public class CorValueReferenceFactory : ValueReferenceFactory<CorEvaluationContext, ICorDebugType, ICorValue, IMetadataField>
  {
    public CorObjectAdaptor Adapter { get; private set; }

    public CorValueReferenceFactory(CorObjectAdaptor adapter)
    {
      Adapter = adapter;
    }

    protected override ValueReference<CorEvaluationContext, ICorDebugType, ICorValue> CreateThisReferenceImpl(CorEvaluationContext context, ICorValue thisObject, ObjectValueFlags objectValueFlags)
    {
      return new ThisReference(Adapter, context, thisObject, objectValueFlags);
    }

    public override ValueReference<CorEvaluationContext, ICorDebugType, ICorValue> CreateFieldReference(
      CorEvaluationContext context, IMetadataField field, ICorValue ownerObject, ICorDebugType ownerType, ObjectValueFlags flags,
      string name = null, IDebuggerHierarchicalObject parent = null)
    {
      // The optional name is passed to the constructor. The parent is set afterwards through the
      // ParentSource initializer, and it may be null.
      return new FieldReference(Adapter, context, ownerObject, ownerType, field, name, flags) { ParentSource = parent };
    }
  }
}
