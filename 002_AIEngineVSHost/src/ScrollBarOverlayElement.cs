/*
 * Paints highlight blocks over a scroll bar. On each render it asks the overlay model for blocks
 * fitted to its current pixel height and the document's line count, then draws each block as a
 * strip across the full width.
 */
using System;
using System.Windows;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.AdvancedEditor;

internal class ScrollBarOverlayElement : FrameworkElement
{
	private readonly Func<int> getTotalDocumentLines;
	private readonly IVisualScrollBarOverlayModel parent;
	private ScrollBarTheme m_CurrentTheme = new ScrollBarTheme();

	public ScrollBarOverlayElement(IVisualScrollBarOverlayModel parent, Func<int> getTotalDocumentLines)
	{
		this.parent = parent;
		this.getTotalDocumentLines = getTotalDocumentLines;
		// Keeps the overlay at least 6 pixels wide even when its container offers less room.
		MinWidth = 6;
	}

	protected override void OnRender(System.Windows.Media.DrawingContext drawingContext)
	{
		var blocks = parent.GetHighlightBlocks((int)ActualHeight, getTotalDocumentLines(), m_CurrentTheme);

		int blockWidth = (int)ActualWidth;

		foreach (var block in blocks.EnsureNotNull())
			AdvancedScrollBar.DrawOverlayBlock(drawingContext, new Rect(0, block.Start, blockWidth, block.Length), block.Attributes);
		base.OnRender(drawingContext);
	}
}
