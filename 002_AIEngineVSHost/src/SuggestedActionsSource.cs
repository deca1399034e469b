/*
 * Offers editor light-bulb actions for buffers of one content type, driven by the same SpanTracker
 * as the refactoring markers. The exported provider filters by content type and delegates to the
 * factory. The factory creates the source, then asks the buffer's backend, if there is one, to
 * raise a document change for the tracker. The source answers action queries from spans that
 * overlap the requested range and relays tracker changes so the editor asks again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Language.Intellisense;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;

[Export(typeof(ISuggestedActionsSourceProvider))]
[ContentType("text")]
[Name("VisualGDB suggested action provider")]
public class SuggestedActionsSourceProvider : ISuggestedActionsSourceProvider
{
	public ISuggestedActionsSource CreateSuggestedActionsSource(ITextView textView, ITextBuffer buffer)
	{
		try
		{
			string type = buffer.ContentType.TypeName;
			Diagnostics2.Info.Log("DravidorSuggestedActionsProvider: creating tagger for " + type + "...");

			// Other content types get no source; null means this provider offers nothing for the
			// buffer.
			if (type != "C/C++ (VisualGDB)")
			{
				Diagnostics2.Debug.Log("DravidorSuggestedActionsProvider: Not a CppEngine source. Skipping SuggestedActionsSource creation");
				return null;
			}

			Diagnostics2.Debug.Log("DravidorSuggestedActionsProvider: Creating a SuggestedActionsSource for " + SuggestedActionsFactory.GetFileName(buffer) + "...");
			return SuggestedActionsFactory.CreateSuggestedActions(textView, buffer) as ISuggestedActionsSource;
		}
		catch (Exception ex)
		{
			Diagnostics2.Debug.LogException(ex, "DravidorSuggestedActionsProvider: Failed to create a SuggestedActionsSource");
			return null;
		}
	}
}

class SuggestedActionsFactory
{
	public static string GetFileName(ITextBuffer buffer)
	{
		// Used only for log text, so any failure, or a buffer without a document, yields a
		// placeholder instead of an exception.
		try
		{
			if (buffer.Properties.TryGetProperty(typeof(ITextDocument), out ITextDocument document))
				return document.FilePath;
		}
		catch
		{
		}
		return "(unknown file)";
	}

	public static object CreateSuggestedActions(ITextView textView, ITextBuffer buffer)
	{
		// A buffer without a tracker gets a new one attached, so every buffer gets a source.
		var tracker = SpanTracker.ForBuffer(textView, buffer);

		Diagnostics2.Debug.Log("Creating a SuggestedActionsProvider for " + GetFileName(buffer) + "...");
		// The source is created and subscribed before the backend is notified, and it is returned
		// even if that notification fails.
		var result = new SuggestedActionsSource(tracker);

		try
		{
			if (buffer.Properties.ContainsProperty(typeof(ServiceProxyBackend)))
			{
				var backend = buffer.Properties.GetProperty<ServiceProxyBackend>(typeof(ServiceProxyBackend));
				Diagnostics2.Debug.Log("Backend client " + (backend == null ? "missing" : "found"));
				// A property that is present but null is only logged.
				backend?.RaiseDocumentChanged(tracker);
			}
			else
			{
				Diagnostics2.Debug.Log("No backend client found. Could not create the SuggestedActionsProvider");
			}
		}
		catch (Exception ex)
		{
			Diagnostics2.Debug.LogException(ex, "Failed to create a SuggestedActionsProvider");
		}

		return result;
	}
}

class SuggestedActionsSource : ISuggestedActionsSource, IDisposable, ITelemetryIdProvider<Guid>
{
	readonly SpanTracker _Service;
	public SuggestedActionsSource(SpanTracker service)
	{
		_Service = service;
		service.SpansChanged += Service_SpansChanged;
	}
	private void Service_SpansChanged(object sender, EventArgs e) => SuggestedActionsChanged?.Invoke(sender, e);
	public event EventHandler<EventArgs> SuggestedActionsChanged;

	/// <summary>
	/// Unsubscribing lets the tracker drop its reference to this source once the editor disposes
	/// it.
	/// </summary>
	public void Dispose()
	{
		_Service.SpansChanged -= Service_SpansChanged;
	}
	public IEnumerable<SuggestedActionSet> GetSuggestedActions(ISuggestedActionCategorySet requestedActionCategories, SnapshotSpan range, CancellationToken cancellationToken)
	{
		// Each overlapping tracked span yields one action set built for the range's snapshot.
		return _Service.GetOverlapping(range).Select(s => s.CreateSpanInfo(range.Snapshot)).ToArray();
	}

	public async Task<bool> HasSuggestedActionsAsync(ISuggestedActionCategorySet requestedActionCategories, SnapshotSpan range, CancellationToken cancellationToken)
	{
		// Completes synchronously; the count comes from the same overlap query that
		// GetSuggestedActions uses.
		return _Service.GetOverlapping(range).Count > 0;
	}

	public bool TryGetTelemetryId(out Guid telemetryId)
	{
		// No telemetry ID is provided.
		telemetryId = Guid.Empty;
		return false;
	}
}

class EditorActionSet : SuggestedActionSet
{
	public IRefactorAction action;

	public EditorActionSet(IRefactorAction act) : base(WrapActions(act.GetActions()), SuggestedActionSetPriority.None)
	{
		action = act;
	}

	/// <summary>
	/// Deferred iterator: a new SuggestedAction is created for each item every time the sequence is
	/// enumerated.
	/// </summary>
	static IEnumerable<ISuggestedAction> WrapActions(IEnumerable<RefactoringItem> items)
	{
		foreach (var i in items)
			yield return new SuggestedAction(i);
	}
}
