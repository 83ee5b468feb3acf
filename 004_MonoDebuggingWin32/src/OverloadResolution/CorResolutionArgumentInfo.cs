/*
 * Argument description for overload resolution, bound to metadata types with nothing added.
 */
using JetBrains.Metadata.Reader.API;
using Mono.Debugging.Evaluation.OverloadResolution;

namespace Mono.Debugging.Win32.OverloadResolution
{
    internal class CorResolutionArgumentInfo : ResolutionArgumentInfo<IMetadataType>
    {
    }
}
