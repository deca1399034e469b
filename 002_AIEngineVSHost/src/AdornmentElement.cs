using System.Collections.Generic;
using DravidorDevTools.Editor.Coordinates;
using VisualGDBExtensibility;

/// <summary>
/// The panel of a document shown in mode AdornmentsSeparatedByPanel: where each of its over-line
/// annotations stands in the view, kept on its line while the user edits the text.
/// </summary>
internal class AdornmentElement
{
	readonly Dictionary<ILineAdornment, SourceCoordinates> _positions = new Dictionary<ILineAdornment, SourceCoordinates>();

	/// <summary>
	/// Takes the document's current annotations; one already placed keeps its tracked position,
	/// a new one starts where the document puts it.
	/// </summary>
	public void SetAnnotations(IEnumerable<ILineAdornment> annotations)
	{
		var old = new Dictionary<ILineAdornment, SourceCoordinates>(_positions);
		_positions.Clear();
		foreach (var annotation in annotations)
			_positions[annotation] = old.TryGetValue(annotation, out var pos) ? pos : annotation.GetLocationInEditorCoordinates();
	}

	public IEnumerable<KeyValuePair<ILineAdornment, SourceCoordinates>> Placements => _positions;

	/// <summary>
	/// Moves the annotations through an edit that replaced oldStart..oldEnd with text ending at
	/// newEnd: those before it stay, those after it move with the text after it, and those inside
	/// the replaced text go to its start.
	/// </summary>
	public void TrackEdits(SourceCoordinates oldStart, SourceCoordinates oldEnd, SourceCoordinates newEnd)
	{
		foreach (var annotation in new List<ILineAdornment>(_positions.Keys))
		{
			var pos = _positions[annotation];
			if (pos < oldStart)
				continue;
			if (pos < oldEnd)
				pos = oldStart;
			else if (pos.Line == oldEnd.Line)
				pos = new SourceCoordinates(newEnd.Line, newEnd.CharOffset + pos.CharOffset - oldEnd.CharOffset);
			else
				pos = new SourceCoordinates(pos.Line + newEnd.Line - oldEnd.Line, pos.CharOffset);
			_positions[annotation] = pos;
		}
	}
}
