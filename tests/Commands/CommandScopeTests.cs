/*
 * Drives CommandDispatch's stack of command scopes. Begin pushes a scope and raises ScopeCreated
 * only once that scope is already current. Current reports the top scope's info. Disposing a scope
 * pops it together with every scope begun after it, and raises its Disposed event only the first
 * time.
 */
using System;
using Xunit;

namespace Tests.Commands
{
    public class CommandScopeTests
    {
        [Fact]
        public void ScopesStackWhileACommandRunsAndDisposingOneDropsThoseAboveIt()
        {
            var dispatch = new CommandDispatch();
            CommandDispatch.CommandResult seenAtCreation = null;
            dispatch.ScopeCreated += scope => seenAtCreation = dispatch.Current();
            Guid set = Guid.NewGuid();

            CommandDispatch.CommandScope outer = dispatch.Begin(set, 0, 1, IntPtr.Zero, IntPtr.Zero, null);
            Assert.Same(outer.Info, seenAtCreation);
            CommandDispatch.CommandScope inner = dispatch.Begin(set, 1, 2, IntPtr.Zero, IntPtr.Zero, null);
            Assert.Equal(2u, dispatch.Current().Index);

            int disposedEvents = 0;
            ((CommandDispatch.IScopeHandle)outer).Disposed += () => disposedEvents++;
            // Disposing outer also takes inner off the stack, so nothing is current.
            outer.Dispose();
            Assert.Null(dispatch.Current());
            // A second Dispose does not raise Disposed again.
            outer.Dispose();
            Assert.Equal(1, disposedEvents);

            // The inner scope went with the outer one; disposing it afterwards, off the stack, empties the stack.
            CommandDispatch.CommandScope next = dispatch.Begin(set, 0, 3, IntPtr.Zero, IntPtr.Zero, null);
            inner.Dispose();
            Assert.Null(dispatch.Current());
        }
    }
}
