// Replacement for the vendor's decoded custom debug information (namespace
// JetBrains.Metadata.Reader.Impl.CustomDebugInformation): a method's state-machine hoisted local scopes and
// async stepping data, decoded from the portable PDB blobs by System.Reflection.Metadata.
using System.Collections.Generic;
using System.Reflection.Metadata;

namespace JetBrains.Metadata.Reader.Impl.CustomDebugInformation
{
  /// <summary>
  /// IL range of one hoisted local: EndOffset is StartOffset plus the range's length.
  /// </summary>
  public readonly struct StateMachineHoistedLocalScope
  {
    public StateMachineHoistedLocalScope(int startOffset, int endOffset)
    {
      StartOffset = startOffset;
      EndOffset = endOffset;
    }

    public int StartOffset { get; }
    public int EndOffset { get; }
  }

  public class StateMachineHoistedLocalScopesData
  {
    public StateMachineHoistedLocalScopesData(StateMachineHoistedLocalScope[] scopes)
    {
      Scopes = scopes;
    }

    /// <summary>
    /// Indexed by the hoisted field's scope number (0-based).
    /// </summary>
    public StateMachineHoistedLocalScope[] Scopes { get; }

    public static StateMachineHoistedLocalScopesData Read(BlobReader blob)
    {
      var scopes = new List<StateMachineHoistedLocalScope>();
      while (blob.RemainingBytes > 0)
      {
        var start = blob.ReadInt32();
        scopes.Add(new StateMachineHoistedLocalScope(start, start + blob.ReadInt32()));
      }
      return new StateMachineHoistedLocalScopesData(scopes.ToArray());
    }
  }

  public readonly struct AsyncStepInfo
  {
    public AsyncStepInfo(int yieldOffset, int resumeOffset, uint resumeMethod)
    {
      YieldOffset = yieldOffset;
      ResumeOffset = resumeOffset;
      ResumeMethod = resumeMethod;
    }

    public int YieldOffset { get; }
    public int ResumeOffset { get; }
    /// <summary>
    /// MethodDef token of the method that resumes after the await.
    /// </summary>
    public uint ResumeMethod { get; }
  }

  public class AsyncMethodSteppingInformationData
  {
    public AsyncMethodSteppingInformationData(int catchHandlerOffset, AsyncStepInfo[] steps)
    {
      CatchHandlerOffset = catchHandlerOffset;
      Steps = steps;
    }

    /// <summary>
    /// IL offset of the catch handler that hands exceptions to the task; -1 when there is none.
    /// </summary>
    public int CatchHandlerOffset { get; }
    public AsyncStepInfo[] Steps { get; }

    public static AsyncMethodSteppingInformationData Read(BlobReader blob)
    {
      var catchHandlerOffset = (int) blob.ReadUInt32() - 1;
      var steps = new List<AsyncStepInfo>();
      while (blob.RemainingBytes > 0)
        steps.Add(new AsyncStepInfo(blob.ReadInt32(), blob.ReadInt32(), 0x06000000u | (uint) blob.ReadCompressedInteger()));
      return new AsyncMethodSteppingInformationData(catchHandlerOffset, steps.ToArray());
    }
  }
}
