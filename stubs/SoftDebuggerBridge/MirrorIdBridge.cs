// Bridge to Debian's Mono.Debugger.Soft, whose Mirror.Id (the debugger agent's id of a module, type,
// method...) is internal in that build: an extension property Id that reads it.
using System.Runtime.CompilerServices;

namespace Mono.Debugger.Soft
{
    public static class MirrorIdBridge
    {
        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "get_Id")]
        private static extern long GetId(Mirror mirror);

        extension(Mirror mirror)
        {
            public long Id => GetId(mirror);
        }
    }
}
