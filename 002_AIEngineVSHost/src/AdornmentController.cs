using System.Windows;
using System.Windows.Controls;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Dravidor.Core.Tools;
using VisualGDBExtensibility;

/// <summary>
/// Draws the over-line annotations of the documents attached to a view (CoordinateConverter's
/// entries shown in separate panels) in the "VisualGDBOverLineAdornments" layer, above the lines
/// they are anchored to.
/// </summary>
internal class AdornmentController
{
	readonly IWpfTextView _view;
	readonly ISpaceReservationManager _spaceManager;
	readonly IAdornmentLayer _layer;
	readonly ServiceRegistry _services;
	readonly bool _isDisassembly;
	readonly CoordinateConverter _owner;

	public AdornmentController(IWpfTextView view, ISpaceReservationManager spaceManager, IAdornmentLayer layer, ServiceRegistry services, bool isDisassembly, CoordinateConverter owner)
	{
		_view = view;
		_spaceManager = spaceManager;
		_layer = layer;
		_services = services;
		_isDisassembly = isDisassembly;
		_owner = owner;
		_view.LayoutChanged += (s, e) => Redraw();
	}

	/// <summary>
	/// The set of documents or their annotations changed: the panels take the documents' current
	/// annotations and the layer is drawn again.
	/// </summary>
	public void OnClassificationChanged()
	{
		foreach (var entry in _owner.Entries)
			entry.adornment?.SetAnnotations(entry.document.GetOverLineAnnotations(_owner.filePath).EnsureNotNull());
		Redraw();
	}

	void Redraw()
	{
		_layer.RemoveAllAdornments();
		if (!_owner.HasAdornments || _view.IsClosed || _view.InLayout)
			return;

		ITextSnapshot snapshot = _view.TextSnapshot;
		foreach (var entry in _owner.Entries)
		{
			if (entry.adornment == null)
				continue;
			foreach (var placement in entry.adornment.Placements)
			{
				// Annotations past the end of the text, or on lines out of view, are not drawn.
				if (placement.Value.Line >= snapshot.LineCount)
					continue;
				var line = snapshot.GetLineFromLineNumber(placement.Value.Line);
				var viewLine = _view.TextViewLines.GetTextViewLineContainingBufferPosition(line.Start);
				if (viewLine == null || !(placement.Key is IAdornmentElementHost host))
					continue;
				FrameworkElement element = host.BuildAdornmentUI();
				if (element == null)
					continue;
				Canvas.SetLeft(element, _view.ViewportLeft);
				Canvas.SetTop(element, viewLine.Top - placement.Key.GetHeight());
				_layer.AddAdornment(AdornmentPositioningBehavior.TextRelative, line.Extent, placement.Key, element, (tag, removed) => host.OnAdornmentRemoved(removed as FrameworkElement));
			}
		}
	}
}
