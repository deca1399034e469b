/*
 * Presents the IDE's active document to the outline and refactoring code. At construction it
 * records the document and caret position; afterwards it reports the current document path, reads
 * indentation settings for open documents from their project, and hands refactoring to the
 * language provider. DocumentPaths converts paths between IDE and internal forms in both
 * directions.
 */
using EnvDTE;
using DravidorDevTools;
using DravidorDevTools.Documents;
using DravidorDevTools.Editor.Coordinates;
using System;
using System.ComponentModel.Design;
using System.Diagnostics.CodeAnalysis;
using System.IO;

internal class SemanticOutlineTagger : IOutlinePresenter, SourceFragmentsDiffGenerator.IDocumentLocationProvider
{
    public ClangLanguageProvider provider;
    readonly OutlineOptions _Callbacks;

    public OutlineOptions Callbacks => _Callbacks;

    public SemanticOutlineTagger(ClangLanguageProvider provider, SourceCoordinates location, OutlineOptions callbacks)
    {
        this.provider = provider; _Callbacks = callbacks;

        Document doc = provider.Dte.ActiveDocument;
        if (doc != null)
        {
            if (!location.IsValid)
            {
                var selection = (TextSelection)doc.Selection;
                location = new SourceCoordinates(selection.CurrentLine - 1, selection.CurrentColumn - 1);
            }

            // With no active document, Location keeps its default value.
            Location = new DocumentLocation(DocumentPaths.FromIDEPath(doc.FullName), location);
        }
    }

    public DocumentPath CurrentDocumentPath { get {
            string path = provider.Dte.ActiveDocument?.FullName;
            // Returns the default path when nothing is open rather than throwing.
            if (path == null)
                return default;

            return DocumentPaths.FromIDEPath(path);
        } }

    public string Language => "cpp";

    public DocumentLocation Location { get; }
    public bool SupportsRename => true;

    public event EventHandler<DocumentChangedEventArgs> DocumentChanged;

    public TextFormatOptions GetOpenDocumentInfo(DocumentPath path)
    {
        var vsPath = DocumentPaths.ToIDEPath(path);
        // Indentation is read only for a document that is open in a frame with a hierarchy and
        // whose text buffer carries a CodeWindowSource bound to a ProjectFile.
        if (Microsoft.VisualStudio.Shell.VsShellUtilities.IsDocumentOpen(new Microsoft.VisualStudio.Shell.ServiceProvider((Microsoft.VisualStudio.OLE.Interop.IServiceProvider)provider.Dte), vsPath, Guid.Empty, out var hierarchy, out _, out var frame) && hierarchy != null)
        {
            var view = Microsoft.VisualStudio.Shell.VsShellUtilities.GetTextView(frame);
            Microsoft.VisualStudio.TextManager.Interop.IVsTextLines lines = null;
            if (view != null)
                view.GetBuffer(out lines);

            var source = new PropertyStore(lines).GetValue(typeof(CodeWindowSource)) as CodeWindowSource;
            if (source != null)
            {
                var project = source.Session?.Project?.File as ProjectFile;
                if (project != null)
                {
                    var settings = project?.GetIndentationSettings() ?? default(IndentationSettings);
                    // An indent size of zero or less counts as no settings, so the default options
                    // are returned.
                    if (settings.IndentSize > 0)
                        return new TextFormatOptions { Indentation = settings };
                }
            }
        }

        return default;
    }

    public ChangesetView StartRefactoring(DocumentPath documentPath, ChangeReviewContext context, AnnotationSettings settings = default) => provider.GetDocumentBinding(documentPath, context, settings);

    /// <summary>
    /// Always returns the default path, whatever the arguments.
    /// </summary>
    public DocumentPath ResolvePath(string text = null, DocumentPath existingPath = default) => default;
}
