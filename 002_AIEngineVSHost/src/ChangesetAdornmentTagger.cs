/*
 * Supplies changeset adornment taggers to the editor through MEF, keeping one
 * ChangesetAdornmentTagger2 per WPF text view and disposing it when that view closes. The exported
 * space reservation manager and adornment layer share PresenterName, which gives the taggers a
 * named layer ordered after selection and before text. Callers use GetTagger to start an adornment
 * session for a changeset model on a view. ChangesetStore and ReviewPreferences are shared state,
 * and ReviewPreferences is assigned from outside after composition.
 */
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Outlining;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using AIEngineVSHost;
using Dravidor.Core.Tools;

[Export(typeof(IViewTaggerProvider))]
[Export(typeof(ChangesetAdornmentTagger))]
[ContentType("text")]
[TagType(typeof(InterLineAdornmentTag))]
[TagType(typeof(IntraTextAdornmentTag))]
[Name("VisualGDB Changeset Adornment Tagger")]
public class ChangesetAdornmentTagger : IViewTaggerProvider
{
	public const string PresenterName = "VisualGDBChangeset Presenter";

	/// <summary>
	/// The field value is never read; the export attributes alone register this manager under
	/// PresenterName.
	/// </summary>
	[Export(typeof(SpaceReservationManagerDefinition))]
	[Name(PresenterName)]
	[Order(Before = "Text", After = "Selection")]
	SpaceReservationManagerDefinition NewViewportReservationManager = null;

	[Export(typeof(AdornmentLayerDefinition))]
	[Name(PresenterName)]
	AdornmentLayerDefinition ViewportAdornmentLayerDefinition = null;

	/// <summary>
	/// One manager per view, added in CreateTagger and removed by the view's Closed handler.
	/// </summary>
	Dictionary<ITextView, ChangesetAdornmentTagger2> _Managers = new Dictionary<ITextView, ChangesetAdornmentTagger2>();

	[Import]
	internal IOutliningManagerService OutliningManager = null;

	internal ReviewPreferenceSource<ChangeReviewPreferences> ReviewPreferences { get; set; }

	public ITagger<T> CreateTagger<T>(ITextView aView, ITextBuffer aBuffer) where T : ITag
	{
		var vw = aView as IWpfTextView;
		if (vw == null || aBuffer == null)
			return null;
		// CreateTagger can be called once per tag type for the same view, so an existing manager
		// is reused and the Closed handler is attached only when the manager is first created.
		if (!_Managers.TryGetValue(aView, out var man)) 
		{
			man = new ChangesetAdornmentTagger2(vw, aBuffer, this);
			vw.Closed += (s, args) =>
			{
				if (_Managers.TryGetValue(vw, out var m))
				{
					_Managers.Remove(vw);
					m.Dispose();
				}
			};
			_Managers[aView] = man;
		}
		// Yields null when the manager does not implement ITagger<T> for the requested tag type.
		return man as ITagger<T>;
	}

	internal ChangesetAdornmentTagger2.LineAdornmentSession GetTagger(IWpfTextView aView, ChangesetModel aModel, ChangeReviewContext aContext)
	{
		return _Managers.GetOrDefault<ITextView, ChangesetAdornmentTagger2>(aView).CreateChangesetAdornments(aModel, aContext);
	}

	internal readonly ChangesetCache ChangesetStore = new ChangesetCache();
}
