/*
 * Keeps a stack of nested command scopes. Begin records the command's parameters in a
 * CommandResult and wraps it in a Scope, which pushes itself onto the shared _scopes list, then
 * raises ScopeCreated with that scope. Current reads the innermost open scope's data. Disposing a
 * scope pops it, along with any scopes opened after it that are still open, and then raises that
 * scope's Disposed event.
 */
using System;
using System.Collections.Generic;
using System.Threading;

internal class CommandDispatch
{
    public event Action<IScopeHandle> ScopeCreated;

    public CommandScope Begin(Guid id, uint depth, uint index, IntPtr handle, IntPtr targetHandle, SnippetViewFilter options)
    {
        var info = new CommandResult(id, depth, index, handle, targetHandle, options);
        // The Scope constructor pushes the new scope onto _scopes, so ScopeCreated handlers
        // already see it returned by Current.
        var scope = new Scope(this, info);
        ScopeCreated?.Invoke(scope);
        return scope;
    }

    public CommandResult Current()
    {
        // Returns null when no scope is open; otherwise it returns the last pushed, innermost,
        // scope.
        int count = _scopes.Count;
        if (count == 0)
            return null;
        return _scopes[count - 1].Info;
    }

    private List<Scope> _scopes = new List<Scope>();

    public class CommandResult
    {
        public readonly Guid Id;
        public readonly uint Depth;
        public readonly uint Index;
        public readonly IntPtr Handle;
        public readonly IntPtr TargetHandle;
        public readonly SnippetViewFilter Options;
        public bool IsDisposed;
        public global::CommandResult Owner;
        public char Marker;
        public bool ShowParameterInfo;

        public CommandResult(Guid id, uint depth, uint index, IntPtr handle, IntPtr targetHandle, SnippetViewFilter options)
        {
            Id = id;
            Depth = depth;
            Index = index;
            Handle = handle;
            TargetHandle = targetHandle;
            Options = options;
        }
    }

    private class Scope : IScopeHandle, CommandScope, IDisposable
    {
        private readonly CommandResult _info;
        private CommandDispatch _owner;
        private int _disposed;

        public CommandResult Info
        {
            get { return _info; }
        }

        public Scope(CommandDispatch owner, CommandResult info)
        {
            _owner = owner;
            _info = info;
            _owner._scopes.Add(this);
        }

        public event Action Disposed;

        public int? Result { get; private set; }

        public void Dispose()
        {
            // Only the first Dispose call does anything; repeated calls return here without
            // popping or raising Disposed.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
                return;

            // Pops from the top until this scope itself has been removed. Example: with scopes A,
            // B, C open, disposing B removes C and then B, leaving A as Current.
            while (_owner._scopes.Count > 0)
            {
                Scope top = _owner._scopes[_owner._scopes.Count - 1];
                _owner._scopes.RemoveAt(_owner._scopes.Count - 1);
                if (top == this)
                    break;
            }

            Disposed?.Invoke();
        }

        public void SetResult(int result)
        {
            Result = result;
        }
    }

    public interface CommandScope : IDisposable
    {
        CommandResult Info { get; }
        int? Result { get; }
    }

    public interface IScopeHandle : CommandScope, IDisposable
    {
        void SetResult(int result);
        event Action Disposed;
    }
}
