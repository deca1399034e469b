// Stand-in for the AI coding engine's refactoring types (proposed spans, their actions, the per-document backend), which no registry serves.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.Text;

/// <summary>A refactoring the engine proposes; the key of a tracked span.</summary>
public partial interface IRefactorAction : IDisposable
{
    IEnumerable<RefactoringItem> GetActions();
}

/// <summary>A refactoring whose span is tracked but never becomes the active one.</summary>
public partial interface k9 : IRefactorAction
{
}

/// <summary>A range of the document: b is the start offset and a the length.</summary>
public partial struct o94
{
    public int b;
    public int a;
}

/// <summary>One action of a refactoring: its title, the edit it applies and its sub-actions.</summary>
public partial class RefactoringItem
{
    private readonly string _title;
    private readonly Action _apply;
    private readonly RefactoringItem[] _nested;

    public RefactoringItem(string title, Action apply, params RefactoringItem[] nested)
    {
        _title = title;
        _apply = apply;
        _nested = nested;
    }

    /// <summary>The title.</summary>
    public string b_2() => _title;

    /// <summary>The sub-actions.</summary>
    public RefactoringItem[] h() => _nested;

    /// <summary>Applies the action.</summary>
    public void a_2() => _apply?.Invoke();
}

/// <summary>A refactoring proposed for a span of the document at the time it was made.</summary>
public partial class om3 : IRefactorAction
{
    private readonly int _start, _length;
    private readonly RefactoringItem[] _actions;

    public om3(int start, int length, params RefactoringItem[] actions)
    {
        _start = start;
        _length = length;
        _actions = actions;
    }

    public event EventHandler Changed;

    /// <summary>The length.</summary>
    public int m() => _length;

    /// <summary>The start offset.</summary>
    public int e_2() => _start;

    /// <summary>Subscribes to the notice that the proposal changed and its span is stale.</summary>
    public void c_2(EventHandler handler) => Changed += handler;

    internal void RaiseChanged() => Changed?.Invoke(this, EventArgs.Empty);

    public IEnumerable<RefactoringItem> GetActions() => _actions;

    public void Dispose()
    {
        Changed = null;
    }
}

/// <summary>The span tracker of a buffer, as the engine drives it.</summary>
public partial interface x02
{
    void AddSpans(IEnumerable<om3> spans);
    void RemoveSpan(IRefactorAction key);
    void UpdateSpan(IRefactorAction key, o94 range);
    void TrackSpan(IRefactorAction key, o94 range, bool disabled);
    void Attach(a95 host);
    void Detach();
}

/// <summary>The engine's side of a span tracker: h reports an error, n registers the tracker and a unregisters it.</summary>
public partial interface a95
{
    void h(Exception ex);
    void n(x02 tracker);
    void a();
}

/// <summary>
/// The engine's backend of one document: it hands its proposals to the tracker that attaches to it, and follows the
/// document's edits: a proposal whose text is deleted is announced as changed.
/// </summary>
public partial class ServiceProxyBackend : a95
{
    private readonly List<om3> _proposals;

    public ServiceProxyBackend(ITextBuffer document, params om3[] proposals)
    {
        _proposals = new List<om3>(proposals);
        var spans = _proposals.Select(p => document.CurrentSnapshot.CreateTrackingSpan(p.e_2(), p.m(), SpanTrackingMode.EdgeInclusive)).ToArray();
        document.Changed += (sender, e) =>
        {
            for (int i = 0; i < spans.Length; i++)
                if (spans[i].GetSpan(e.After).IsEmpty)
                    _proposals[i].RaiseChanged();
        };
    }

    public x02 Tracker { get; private set; }

    public Exception LastError { get; private set; }

    public void RaiseDocumentChanged(x02 tracker) => tracker.Attach(this);

    public void h(Exception ex) => LastError = ex;

    public void n(x02 tracker)
    {
        Tracker = tracker;
        tracker.AddSpans(_proposals);
    }

    public void a() => Tracker = null;
}
