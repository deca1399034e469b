/*
 * Supplies inter-line adornment tags to editor views of selected content types.
 * AdornmentTaggerProvider creates one CoordinateConverter per matching view, keys it by file path,
 * re-keys it when project files are renamed, and passes every annotated document that is added or
 * removed on to each live converter. A converter registers with each document whose mode for its
 * file is not Inactive, and passes buffer edits on to the adornment elements of those documents.
 * When its line source reports a change, it posts a whole-snapshot TagsChanged to the GUI thread.
 * GetTags asks the line source for adornments in the requested ranges and turns each one into a
 * zero-length AdornmentTagSpan, whose UI is built only when the editor asks for it.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Utilities;
using Dravidor.Core.Tools;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using System.Windows;
using DravidorDevTools.Editor.Coordinates;
using VisualGDBExtensibility;

/// <summary>
/// Exported to MEF both as the editor's tagger provider and as the CodeAnnotationManager that
/// receives document add and remove calls.
/// </summary>
[Export(typeof(IViewTaggerProvider))]
[Export(typeof(CodeAnnotationManager))]
[ContentType("text")]
[ContentType("Disassembly")]
[TagType(typeof(InterLineAdornmentTag))]
[Name("VisualGDB Adornment Tagger")]
public class AdornmentTaggerProvider : IViewTaggerProvider, IVsTrackProjectDocumentsEvents2, CodeAnnotationManager
{
    /// <summary>
    /// Stays false until EnableCppAdornments is called; while false, buffers of plain "C/C++"
    /// content type get no tagger.
    /// </summary>
    private bool _cppAdornmentsEnabled;
    /// <summary>
    /// Keys are compared case-insensitively, so a rename that differs only in letter case still
    /// finds the converter; views without a path share the empty-string key, and the last one
    /// created takes the slot.
    /// </summary>
    Dictionary<string, CoordinateConverter> _Managers = new Dictionary<string, CoordinateConverter>(StringComparer.InvariantCultureIgnoreCase);
    /// <summary>
    /// Every document announced so far, replayed into each new converter so views opened later
    /// still see existing annotations.
    /// </summary>
    HashSet<IAnnotatedDocument> _Connections = new HashSet<IAnnotatedDocument>();
    [ImportingConstructor]
    public AdornmentTaggerProvider([Import(typeof(SVsServiceProvider))] System.IServiceProvider serviceProvider)
    {
        // If the tracking service cannot be obtained, the provider still works, but renamed files
        // keep their old keys.
        var track=serviceProvider.GetService(typeof(SVsTrackProjectDocuments)) as IVsTrackProjectDocuments2;
        if (track != null)
            track.AdviseTrackProjectDocumentsEvents(this, out _);
    }

    public ITagger<T> CreateTagger<T>(ITextView textView, ITextBuffer buffer) where T: ITag
    {
        try
        {
            var cType = buffer.ContentType.TypeName;
            // Accepts the VisualGDB C/C++, PIO and disassembly content types unconditionally;
            // anything else falls through to the plain C/C++ check.
            if (cType != "C/C++ (VisualGDB)" && cType != "Raspberry Pi PIO" && cType != CoordinateConverter.ContentTypeName)
            {
                if (cType != "C/C++" || !_cppAdornmentsEnabled)
                    return null;
            }

            // The converter is fed all known documents before it is stored, so it starts with the
            // same registrations as converters created earlier.
            var man = new CoordinateConverter(textView, buffer);
            foreach (var document in _Connections)
                man.UpdateDocument(document, true);
            // A second view on the same path replaces the earlier converter in the map; the
            // earlier one keeps its own document registrations.
            _Managers[man.filePath ?? ""] = man;
            // The converter also clears its documents from its own Closed handler, so clearing
            // twice on close is harmless because the second pass finds nothing to remove.
            textView.Closed += (s, e) =>
            {
                _Managers.Remove(man.filePath ?? "");
                man.ClearDocuments();
            };

            // The converter only implements ITagger<InterLineAdornmentTag>, so for any other tag
            // type T the cast yields null and no tagger is used.
            return man as ITagger<T>;
        }
        catch (Exception ex)
        {
            // Failures, including the constructor's exception when no GUI synchronization context
            // exists, are reported, and the view goes on without a tagger.
            Diagnostics2.Tagging.HandleException(ex, "failed to create adornment manager");
            return null;
        }
    }

    #region IVsTrackProjectDocumentsEvents2 Members

    /// <summary>
    /// Project events other than file renames need no action and simply report success.
    /// </summary>
    public int OnQueryAddFiles(IVsProject pProject, int cFiles, string[] rgpszMkDocuments, VSQUERYADDFILEFLAGS[] rgFlags, VSQUERYADDFILERESULTS[] pSummaryResult, VSQUERYADDFILERESULTS[] rgResults)
    {
        return VSConstants.S_OK;
    }
    public int OnAfterAddFilesEx(int cProjects, int cFiles, IVsProject[] rgpProjects, int[] rgFirstIndices, string[] rgpszMkDocuments, VSADDFILEFLAGS[] rgFlags)
    {
        return VSConstants.S_OK;
    }

    public int OnAfterAddDirectoriesEx(int cProjects, int cDirectories, IVsProject[] rgpProjects, int[] rgFirstIndices, string[] rgpszMkDocuments, VSADDDIRECTORYFLAGS[] rgFlags)
    {
        return VSConstants.S_OK;
    }

    public int OnAfterRemoveFiles(int cProjects, int cFiles, IVsProject[] rgpProjects, int[] rgFirstIndices, string[] rgpszMkDocuments, VSREMOVEFILEFLAGS[] rgFlags)
    {
        return VSConstants.S_OK;
    }

    public int OnAfterRemoveDirectories(int cProjects, int cDirectories, IVsProject[] rgpProjects, int[] rgFirstIndices, string[] rgpszMkDocuments, VSREMOVEDIRECTORYFLAGS[] rgFlags)
    {
        return VSConstants.S_OK;
    }

    public int OnQueryRenameFiles(IVsProject pProject, int cFiles, string[] rgszMkOldNames, string[] rgszMkNewNames, VSQUERYRENAMEFILEFLAGS[] rgFlags, VSQUERYRENAMEFILERESULTS[] pSummaryResult, VSQUERYRENAMEFILERESULTS[] rgResults)
    {
        return VSConstants.S_OK;
    }

    /// <summary>
    /// Moves each renamed file's converter to its new key and updates its filePath; for example,
    /// old "a.c" and new "b.c" moves the entry from "a.c" to "b.c". Document registrations are not
    /// re-evaluated for the new name.
    /// </summary>
    public int OnAfterRenameFiles(int cProjects, int cFiles, IVsProject[] rgpProjects, int[] rgFirstIndices, string[] rgszMkOldNames, string[] rgszMkNewNames, VSRENAMEFILEFLAGS[] rgFlags)
    {
        // Any exception, such as an array shorter than cFiles, is swallowed so the shell still
        // gets S_OK.
        try
        {
            if (cFiles > 0 && rgszMkNewNames != null && rgszMkOldNames != null)
            {
                for (int i = 0; i < cFiles; i++)
                {
                    if (_Managers.TryGetValue(rgszMkOldNames[i], out var man))
                    {
                        _Managers.Remove(rgszMkOldNames[i]);
                        _Managers[rgszMkNewNames[i]] = man;
                        man.filePath = rgszMkNewNames[i];
                    }
                }
            }
        }
        catch
        {
        }

        return VSConstants.S_OK;
    }

    public int OnQueryRenameDirectories(IVsProject pProject, int cDirs, string[] rgszMkOldNames, string[] rgszMkNewNames, VSQUERYRENAMEDIRECTORYFLAGS[] rgFlags, VSQUERYRENAMEDIRECTORYRESULTS[] pSummaryResult, VSQUERYRENAMEDIRECTORYRESULTS[] rgResults)
    {
        return VSConstants.S_OK;
    }

    public int OnAfterRenameDirectories(int cProjects, int cDirs, IVsProject[] rgpProjects, int[] rgFirstIndices, string[] rgszMkOldNames, string[] rgszMkNewNames, VSRENAMEDIRECTORYFLAGS[] rgFlags)
    {
        return VSConstants.S_OK;
    }

    public int OnQueryAddDirectories(IVsProject pProject, int cDirectories, string[] rgpszMkDocuments, VSQUERYADDDIRECTORYFLAGS[] rgFlags, VSQUERYADDDIRECTORYRESULTS[] pSummaryResult, VSQUERYADDDIRECTORYRESULTS[] rgResults)
    {
        return VSConstants.S_OK;
    }

    public int OnQueryRemoveFiles(IVsProject pProject, int cFiles, string[] rgpszMkDocuments, VSQUERYREMOVEFILEFLAGS[] rgFlags, VSQUERYREMOVEFILERESULTS[] pSummaryResult, VSQUERYREMOVEFILERESULTS[] rgResults)
    {
        return VSConstants.S_OK;
    }

    public int OnQueryRemoveDirectories(IVsProject pProject, int cDirectories, string[] rgpszMkDocuments, VSQUERYREMOVEDIRECTORYFLAGS[] rgFlags, VSQUERYREMOVEDIRECTORYRESULTS[] pSummaryResult, VSQUERYREMOVEDIRECTORYRESULTS[] rgResults)
    {
        return VSConstants.S_OK;
    }

    public int OnAfterSccStatusChanged(int cProjects, int cFiles, IVsProject[] rgpProjects, int[] rgFirstIndices, string[] rgpszMkDocuments, uint[] rgdwSccStatus)
    {
        return VSConstants.S_OK;
    }


    /// <summary>
    /// A document that is already known is ignored; otherwise every live converter is asked to
    /// register it.
    /// </summary>
    public void DocumentAdded(IAnnotatedDocument connection)
    {
        if (!_Connections.Add(connection))
            return;
        foreach (var man in _Managers.Values)
            man.UpdateDocument(connection, true);
    }
    /// <summary>
    /// Only documents that were known are passed on, so converters are never asked to unregister
    /// something they never saw.
    /// </summary>
    public void DocumentRemoved(IAnnotatedDocument connection)
    {
        if (!_Connections.Remove(connection))
            return;
        foreach (var man in _Managers.Values)
            man.UpdateDocument(connection, false);
    }

    /// <summary>
    /// Only taggers created after this call are affected; views already open keep their current
    /// state.
    /// </summary>
    public void EnableCppAdornments()
    {
        _cppAdornmentsEnabled = true;
    }

    #endregion
}

class CoordinateConverter : ITagger<InterLineAdornmentTag>
{
    #region Export definitions

    /// <summary>
    /// MEF reads these fields as definitions; the name must match the strings used in the
    /// constructor, and the order places the layer after the selection and before the text.
    /// </summary>
    [Export(typeof(SpaceReservationManagerDefinition)), Name("VisualGDBOverLineAdornments"), Order(After = "Selection", Before = "Text")]
    SpaceReservationManagerDefinition _OverLineReservationManager;

    [Export(typeof(AdornmentLayerDefinition)), Name("VisualGDBOverLineAdornments")]
    AdornmentLayerDefinition _OverLineAdornments;

    #endregion

    /// <summary>
    /// The provider's content-type filter also checks this name, so disassembly views always get a
    /// converter.
    /// </summary>
    public const string ContentTypeName = "Disassembly";

    readonly ITextBuffer _Buffer;
    readonly ITextView _TextView;
    ServiceRegistry _ServiceRegistry;
    ILineSource _LineSource;
    /// <summary>
    /// Captured in the constructor, so the constructor must run on the GUI thread; all TagsChanged
    /// events are posted back to it.
    /// </summary>
    SynchronizationContext _GUIContext;
    readonly AdornmentController _OverLineAnnotation;
    /// <summary>
    /// One entry per document registered for this file; it is empty when no annotations apply, and
    /// then edit tracking is skipped.
    /// </summary>
    readonly Dictionary<IAnnotatedDocument, AdornmentEntry> _ServerConnections = new Dictionary<IAnnotatedDocument, AdornmentEntry>();
    public event EventHandler<SnapshotSpanEventArgs> TagsChanged;
    /// <summary>
    /// Public because the provider rewrites it when the file is renamed; a null path blocks all
    /// document registration.
    /// </summary>
    public string filePath;
    /// <summary>
    /// Tries the text-lines interface first and falls back to asking the persisted file for its
    /// current name; returns null when the buffer has neither.
    /// </summary>
    public string GetFilePath()
    {
        _Buffer.Properties.TryGetProperty<IVsTextBuffer>(typeof(IVsTextBuffer), out var vsBuf);
        if (vsBuf is IVsTextLines lines)
            return CompletionHost.GetDocumentPath(lines);

        if (vsBuf is IPersistFileFormat file)
        {
            file.GetCurFile(out var path, out var _);
            return path;
        }

        return null;
    }

    public CoordinateConverter(ITextView textView, ITextBuffer buffer)
    {
        _Buffer = buffer;
        _TextView = textView;
        _TextView.Closed += _TextView_Closed;
        buffer.Changed += _Buffer_Changed;
        filePath = GetFilePath();
        // Creating a WinForms control makes WinForms install its synchronization context on this
        // thread if none is present, so Current can be captured as the GUI context.
        using (var control = new System.Windows.Forms.Control())
        {
            control.CreateControl();
            _GUIContext = SynchronizationContext.Current;
            if (_GUIContext == null)
                throw new Exception("Cannot get synchronization context of the GUI thread");
        }

        var cType = buffer.ContentType?.TypeName;
        bool isDisasm = cType == ContentTypeName;
        _ServiceRegistry = ServiceRegistry.GetOrCreate(textView, buffer);
        // Each new line source replaces the previous one through _OnLineSourceChanged.
        _ServiceRegistry?.Subscribe<ILineSource>(_OnLineSourceChanged, true);

        // Only WPF views get an over-line controller, because the space reservation manager and
        // adornment layer exist only there.
        if (textView is IWpfTextView wpfView)
        {
            var authoritativeSpaceManager = wpfView.GetSpaceReservationManager("VisualGDBOverLineAdornments");
            var adornmentLayer = wpfView.GetAdornmentLayer("VisualGDBOverLineAdornments");
            if (authoritativeSpaceManager != null && adornmentLayer != null)
                _OverLineAnnotation = new AdornmentController(wpfView, authoritativeSpaceManager, adornmentLayer, _ServiceRegistry, isDisasm, this);
        }
    }

    /// <summary>
    /// Moves the change handler from the old source to the new one so only the current source
    /// triggers refreshes, then queues a refresh. With a null source, GetTags returns nothing.
    /// </summary>
    private void _OnLineSourceChanged(ILineSource data)
    {
        if (_LineSource != null)
            _LineSource.RemoveChangeHandler(_QueueGetTags);
        _LineSource = data;
        if (data != null)
            data.AddChangeHandler(_QueueGetTags);
        _QueueGetTags();
    }

    /// <summary>
    /// Change handlers may fire on any thread, so the refresh is posted asynchronously to the GUI
    /// context rather than run in place.
    /// </summary>
    private void _QueueGetTags()
    {
        _GUIContext.Post(_GetTags, null);
    }

    #region ITagger<InterLineAdornmentTag> Members

    public IEnumerable<ITagSpan<InterLineAdornmentTag>> GetTags(NormalizedSnapshotSpanCollection spans)
    {
        if (spans.Count == 0)
            return Enumerable.Empty<ITagSpan<InterLineAdornmentTag>>();
        // Converts each editor span into line and column ranges, the form the line source
        // understands.
        var requestedRanges = spans.Select(ToSourceRange).ToArray();
        var current = _TextView.TextSnapshot;

        var res = new List<ITagSpan<InterLineAdornmentTag>>();
        foreach (var adornment in (_LineSource?.GetAdornments(requestedRanges)).EnsureNotNull())
        {
            try
            {
                var pos = adornment.GetLocationInEditorCoordinates();
                // Adornments placed beyond the last line of the current snapshot are dropped
                // silently.
                if (pos.Line >= current.LineCount)
                    continue;
                var tagPos = (int)(current.GetLineFromLineNumber(pos.Line).Start + pos.CharOffset);
                // Zero-length span, so the tag marks a point between lines rather than covering
                // any text.
                res.Add(new AdornmentTagSpan(new SnapshotSpan(current, tagPos, 0), adornment));
            }
            catch (Exception ex)
            {
                // One failing adornment is reported and skipped, and the rest are still returned.
                Diagnostics2.Editor.HandleException(ex, "Failed to apply adornment list");
            }
        }

        return res;
    }

    public static SourceRange ToSourceRange(SnapshotSpan span) => new SourceRange(ToSourceCoordinates(span.Start), ToSourceCoordinates(span.End));

    /// <summary>
    /// Position minus the start of its line gives the column; for example, position 125 on a line
    /// starting at 120 gives (line, 5).
    /// </summary>
    public static SourceCoordinates ToSourceCoordinates(SnapshotPoint point) => new SourceCoordinates(point.GetContainingLine().LineNumber, point.Position - point.GetContainingLine().Start.Position);

    static bool TryConvertCoords(ITextSnapshot snapshot, int position, out SourceCoordinates coords)
    {
        // Returns false with default coordinates when no line is found, so callers can skip the
        // change.
        var ln = snapshot.GetLineFromPosition(position);
        if (ln == null)
        {
            coords = new SourceCoordinates();
            return false;
        }

        coords = new SourceCoordinates(ln.LineNumber, position - (int)ln.Start);
        return true;
    }

    private void _Buffer_Changed(object sender, TextContentChangedEventArgs e)
    {
        // Without registered documents there is nothing to tell about edits.
        if (_ServerConnections.Count == 0)
            return;

        foreach (var change in e.Changes)
        {
            SourceCoordinates oldStart = new SourceCoordinates(), oldEnd = new SourceCoordinates(), newEnd = new SourceCoordinates();
            bool success = false;

            // The coordinates are computed lazily for the first entry that has an adornment; a
            // failed conversion skips that entry, and the next entry retries the same conversion.
            foreach (var entry in _ServerConnections.Values)
            {
                // Entries created in modes other than AdornmentsSeparatedByPanel have no element
                // and do not track edits.
                if (entry.adornment == null)
                    continue;
                if (!success)
                {
                    if (!TryConvertCoords(e.Before, change.OldPosition, out oldStart))
                        continue;
                    if (!TryConvertCoords(e.Before, change.OldEnd, out oldEnd))
                        continue;
                    if (!TryConvertCoords(e.After, change.NewEnd, out newEnd))
                        continue;
                    success = true;      //Conversions will be the same for all servers, so we only need to run them once!
                }

                // The old start and end are in the snapshot before the change and the new end in
                // the snapshot after it, which lets the element shift its ranges.
                entry.adornment.TrackEdits(oldStart, oldEnd, newEnd);
            }
        }
    }

    private void _TextView_Closed(object sender, EventArgs e)
    {
        ClearDocuments();
    }

    #endregion

    /// <summary>
    /// Registers or unregisters one document for this file and then asks the over-line controller
    /// to redraw. A document whose mode for this file is Inactive is never stored.
    /// </summary>
    public void UpdateDocument(IAnnotatedDocument connection, bool add)
    {
        if (connection == null || filePath == null)
            return;
        if (add)
        {
            var mode = connection.GetMode(filePath);
            if (mode == AnnotationMode.Inactive)
                return;
            var data = new AdornmentEntry(connection, mode);
            // Re-adding a document replaces its entry, which drops any edit-tracking element the
            // old entry had.
            _ServerConnections[connection] = data;
            connection.OverLineAnnotationsChanged += _OnOverLineAnnotationsChanged;
        }
        else
        {
            connection.OverLineAnnotationsChanged -= _OnOverLineAnnotationsChanged;
            _ServerConnections.Remove(connection);
        }
        _OverLineAnnotation.OnClassificationChanged();
    }

    internal void ClearDocuments()
    {
        // Takes a snapshot of the keys because UpdateDocument removes entries from the dictionary
        // while the loop runs.
        foreach (var connection in _ServerConnections.Keys.ToArray())
            UpdateDocument(connection, false);
    }

    private void _OnOverLineAnnotationsChanged()
    {
        _OverLineAnnotation.OnClassificationChanged();
    }

    public bool HasAdornments => _ServerConnections.Count>0;

    internal IEnumerable<AdornmentEntry> Entries => _ServerConnections.Values;

    /// <summary>
    /// Pairs a document with the element that tracks edits for it; the element exists only in
    /// AdornmentsSeparatedByPanel mode and is null otherwise.
    /// </summary>
    internal class AdornmentEntry
    {
        public readonly IAnnotatedDocument document;
        public readonly AdornmentElement adornment;
        public AdornmentEntry(IAnnotatedDocument document, AnnotationMode mode)
        {
            this.document = document;
            if (mode == AnnotationMode.AdornmentsSeparatedByPanel)
                adornment = new AdornmentElement();
        }
    }

    /// <summary>
    /// Runs on the GUI thread through the posted callback and marks the entire current snapshot as
    /// changed, so the editor queries GetTags again.
    /// </summary>
    void _GetTags(object param)
    {
        try
        {
            var curSpan = _TextView.TextSnapshot;
            TagsChanged?.Invoke(this, new SnapshotSpanEventArgs(new SnapshotSpan(curSpan, 0, curSpan.Length)));
        }
        catch (Exception ex)
        {
            Diagnostics2.Editor.HandleException(ex, "Failed to report changed adornment tags");
        }
    }
}
/// <summary>
/// One tag span per line adornment; the adornment must also implement IAdornmentElementHost, since
/// both the UI builder and the removal callback cast to it.
/// </summary>
class AdornmentTagSpan : ITagSpan<InterLineAdornmentTag>
{
    public AdornmentTagSpan(SnapshotSpan span, ILineAdornment data)
    {
        // The UI is not built here: the editor calls CreateCaption when it shows the tag, and the
        // height is taken from the adornment up front.
        Tag = new InterLineAdornmentTag(CreateCaption, true, data.GetHeight(), HorizontalPositioningMode.ViewRelative, 0, _OnRemoved);
        Span = span;
        this._Data = data;
    }

    private void _OnRemoved(object sender, UIElement removedAdornment)
    {
        // Only removed FrameworkElement instances are passed back to the host; other UI elements
        // are ignored.
        if (removedAdornment is FrameworkElement fe)
            ((IAdornmentElementHost)_Data).OnAdornmentRemoved(fe);
    }

    public InterLineAdornmentTag Tag { get; }
    public SnapshotSpan Span { get; }
    private readonly ILineAdornment _Data;

    UIElement CreateCaption(InterLineAdornmentTag tag, IWpfTextView view, SnapshotPoint inc)
    {
        // A null result from the host leaves the tag with no visual.
        var res = ((IAdornmentElementHost)_Data).BuildAdornmentUI();
        if (res != null)
        {
            res.SizeChanged += Caption_SizeChanged;
        }

        return res;
    }

    private void Caption_SizeChanged(object sender, SizeChangedEventArgs e)
    {
    }


    public void OnSourceChanged(object sender, EventArgs e)
    {
    }
}
