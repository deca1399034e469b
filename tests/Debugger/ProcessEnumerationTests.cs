/*
 * Checks the IEnumDebugProcesses2 objects that LocalProcessEnumHost and AttachProcessEnumHost
 * build over a process collection. Items come back in collection order and by reference. Next and
 * Skip return S_OK (0), or S_FALSE (1) when they run short, and Clone copies the cursor without
 * sharing it. The processes are proxies that fail on any call, so the enumerators can only pass
 * them along.
 */
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using Microsoft.VisualStudio.Debugger.Interop;
using VisualGDB;
using Xunit;

namespace Tests.Debugger
{
    public class ProcessEnumerationTests
    {
        // A process object that the enumerators only hand on: any call into it fails.
        class OpaqueProcess : RealProxy
        {
            public OpaqueProcess() : base(typeof(IDebugProcess2)) { }
            public override IMessage Invoke(IMessage msg) => throw new System.NotSupportedException();
            /// <summary>
            /// GetTransparentProxy routes every interface call through Invoke, so any call into the
            /// process would throw NotSupportedException and fail the test.
            /// </summary>
            public static IDebugProcess2 Create() => (IDebugProcess2)new OpaqueProcess().GetTransparentProxy();
        }

        [Fact]
        public void TheLocalHostEnumeratesItsProcessesAndSkipsResetsAndClonesAsIEnumSays()
        {
            IDebugProcess2 first = OpaqueProcess.Create(), second = OpaqueProcess.Create();
            Assert.Equal(0, new LocalProcessEnumHost(new DebugProcessCollection { first, second }).EnumProcesses(out var e));

            Assert.Equal(0, e.GetCount(out uint count));
            Assert.Equal(2u, count);
            var got = new IDebugProcess2[3];
            uint fetched = 0;
            Assert.Equal(1, e.Next(3, got, ref fetched));     // S_FALSE: fewer than asked for
            Assert.Equal(2u, fetched);
            Assert.Same(first, got[0]);
            Assert.Same(second, got[1]);

            Assert.Equal(0, e.Reset());
            // After Reset, Skip(1) leaves the cursor on the second process, and the clone starts
            // there too.
            Assert.Equal(0, e.Skip(1));
            Assert.Equal(0, e.Clone(out var clone));
            Assert.Equal(0, clone.Next(1, got, ref fetched));
            Assert.Same(second, got[0]);
            // The clone's Next advanced only the clone, so e still has just one of the two
            // processes it is asked to skip.
            Assert.Equal(1, e.Skip(2));                      // only one was left
            Assert.Equal(1, e.Next(1, got, ref fetched));
            Assert.Equal(0u, fetched);
        }

        [Fact]
        public void TheAttachHostEnumeratesTheAttachedProcesses()
        {
            var attached = OpaqueProcess.Create();
            new AttachProcessEnumHost(new AttachedProcessCollection { attached }).EnumProcesses(out var e);
            var got = new IDebugProcess2[1];
            uint fetched = 0;
            Assert.Equal(0, e.Next(1, got, ref fetched));
            Assert.Same(attached, got[0]);
        }
    }
}
