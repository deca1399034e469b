using System.Collections.Generic;
using System.Windows.Media;

internal enum AdornmentKind
{
	AddedLine,
	AddedText,
	ChangedText,
	RemovedText,
}

/// <summary>
/// The brushes of the changeset adornments, one per kind, made once: added lines and text in the
/// diff's added colour, removed text in its removed colour, changed text between them.
/// </summary>
internal class ChangesetCache
{
	readonly Dictionary<AdornmentKind, Brush> _brushes = new Dictionary<AdornmentKind, Brush>();

	public Brush GetBrush(AdornmentKind kind)
	{
		if (!_brushes.TryGetValue(kind, out var brush))
		{
			Color color = kind == AdornmentKind.RemovedText ? ox.d() : ox.o();
			byte alpha = kind == AdornmentKind.AddedLine ? (byte)40 : kind == AdornmentKind.ChangedText ? (byte)60 : (byte)90;
			brush = new SolidColorBrush(Color.FromArgb(alpha, color.R, color.G, color.B));
			brush.Freeze();
			_brushes[kind] = brush;
		}
		return brush;
	}
}
