// Bridge to Debian's Mono.Debugger.Soft, whose ThreadMirror.GetFrames fetches the frames through a
// delegate BeginInvoke, which throws on .NET (Core) and leaves the caller waiting: GetFrameLocations
// asks the debugger agent for the thread's frames with the library's own synchronous request and
// gives the source location of each.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Mono.Debugger.Soft
{
    public static class ThreadFramesBridge
    {
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private static readonly Assembly ourAssembly = typeof(VirtualMachine).Assembly;
        private static readonly Type ourConnection = ourAssembly.GetType("Mono.Debugger.Soft.Connection", true);
        private static readonly Type ourWriter = ourAssembly.GetType("Mono.Debugger.Soft.Connection+PacketWriter", true);
        private static readonly Type ourReader = ourAssembly.GetType("Mono.Debugger.Soft.Connection+PacketReader", true);
        private static readonly Type ourCommandSet = ourAssembly.GetType("Mono.Debugger.Soft.Connection+CommandSet", true);
        private static readonly Type ourThreadCommand = ourAssembly.GetType("Mono.Debugger.Soft.Connection+CmdThread", true);

        /// <summary>
        /// Innermost frame first; frames without a method (native transitions) are left out.
        /// </summary>
        public static Location[] GetFrameLocations(this ThreadMirror thread)
        {
            var vm = thread.VirtualMachine;
            var connection = typeof(VirtualMachine).GetField("conn", Members).GetValue(vm);
            var writer = Activator.CreateInstance(ourWriter, true);
            ourWriter.GetMethod("WriteId", Members).Invoke(writer, new object[] {thread.Id});
            ourWriter.GetMethod("WriteInt", Members).Invoke(writer, new object[] {0});
            ourWriter.GetMethod("WriteInt", Members).Invoke(writer, new object[] {-1});
            var sendReceive = ourConnection.GetMethod("SendReceive", Members, null, new[] {ourCommandSet, typeof(int), ourWriter}, null);
            object reader;
            try
            {
                reader = sendReceive.Invoke(connection, new[]
                {
                    Enum.Parse(ourCommandSet, "THREAD"), (int) Enum.Parse(ourThreadCommand, "GET_FRAME_INFO"), writer
                });
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException ?? e;
            }

            Func<string, object> read = name => ourReader.GetMethod(name, Members, Type.EmptyTypes).Invoke(reader, null);
            var getMethod = typeof(VirtualMachine).GetMethod("GetMethod", Members, null, new[] {typeof(long)}, null);
            var count = (int) read("ReadInt");
            var locations = new List<Location>();
            for (var i = 0; i < count; i++)
            {
                // The frame id is read and dropped here, and so is the flags byte below. Unlike
                // ThreadMirror.GetFrames, which gives StackFrame objects, this gives only
                // locations, so nothing here can evaluate in or step from a frame.
                read("ReadInt");
                var methodId = (long) read("ReadId");
                var ilOffset = (int) read("ReadInt");
                read("ReadByte");
                if (methodId != 0)
                    locations.Add(((MethodMirror) getMethod.Invoke(vm, new object[] {methodId})).LocationAtILOffset(ilOffset));
            }
            return locations.ToArray();
        }
    }
}
