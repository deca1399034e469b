using System;
using System.Windows;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.AdvancedEditor;

internal class ScrollBarOverlayElement : FrameworkElement
{
	private readonly Func<int> getfTotalDocumentLines;
	private readonly IVisualScrollBarOverlayModel parent;
	private ScrollBarTheme m_CurrentTheme = new ScrollBarTheme();

	public ScrollBarOverlayElement(IVisualScrollBarOverlayModel parent, Func<int> getfTotalDocumentLines)
	{
		this.parent = parent;
		this.getfTotalDocumentLines = getfTotalDocumentLines;
		// A minimum width of 6 keeps the overlay visible when its container gives it no width.
		MinWidth = 6;
	}

	protected override void OnRender(System.Windows.Media.DrawingContext drawingContext)
	{
		// Highlight blocks are computed from the current pixel height and line count, so the block
		// positions follow the element's size.
		var r = parent.GetHighlightBlocks((int)ActualHeight, getfTotalDocumentLines(), m_CurrentTheme);

		int blw = (int)ActualWidth;

		foreach (var block in r.EnsureNotNull())
			AdvancedScrollBar.DrawOverlayBlock(drawingContext, new Rect(0, block.Start, blw, block.Length), block.Attributes);
		base.OnRender(drawingContext);
	}
}
