// Stand-in for the AI engine's review-document contracts (DravidorDevTools.Documents, .Editor, .Editor.Interfaces,
// Dravidor.GUI.Portable.Dialogs and the global review types): what a language provider hands the engine for a file the
// assistant edits, and the outline presenter it is asked for.
using System;
using DravidorDevTools.Documents;
using DravidorDevTools.Editor.Coordinates;
using DravidorDevTools.Editor.Interfaces;
using Dravidor.GUI.Portable.Dialogs;

/// <summary>The changes the assistant proposes for one file.</summary>
public partial class ChangesetModel
{
}

/// <summary>The review in progress: asks the user before the assistant's changes are undone.</summary>
public partial class ChangeReviewContext
{
    public string ConfirmationMessage = "Undo the changes made by the assistant?";

    public bool? TryConfirm(IUserPrompt prompt) => prompt.AskUser(ConfirmationMessage);
}

/// <summary>What the user chose to do with a review.</summary>
public partial class EditorCommand
{
}

namespace DravidorDevTools
{
    public static partial class SourceFragmentsDiffGenerator
    {
        public partial interface IDocumentLocationProvider
        {
            DocumentLocation Location { get; }
        }
    }
}

namespace DravidorDevTools.Documents
{
    [Flags]
    public enum AnnotationSettings
    {
        None = 0,
        ReadOnly = 1,
    }

    public partial struct DocumentLocation
    {
        public DocumentLocation(DocumentPath document, SourceCoordinates coordinates)
        {
        }
    }

    /// <summary>Conversions between the IDE's file paths and document paths.</summary>
    public static partial class DocumentPaths
    {
        public static DocumentPath FromIDEPath(string path) => new DocumentPath(path);

        public static string ToIDEPath(DocumentPath path) => path.FullPath;
    }

    public partial class DocumentChangedEventArgs : EventArgs
    {
    }

    /// <summary>What the engine gives an outline presenter to call back.</summary>
    public partial class OutlineOptions
    {
    }

    /// <summary>Shows an outline node to the user and starts the review of the files the assistant edits.</summary>
    public partial interface IOutlinePresenter
    {
        OutlineOptions Callbacks { get; }
        DocumentPath CurrentDocumentPath { get; }
        string Language { get; }
        DocumentLocation Location { get; }
        bool SupportsRename { get; }
        event EventHandler<DocumentChangedEventArgs> DocumentChanged;
        ChangesetView StartRefactoring(DocumentPath documentPath, ChangeReviewContext context, AnnotationSettings settings = default);
        DocumentPath ResolvePath(string text = null, DocumentPath existingPath = default);
    }

    /// <summary>A file the assistant edits, bound to its editor while the review lasts.</summary>
    public partial interface ChangesetView : IDisposable
    {
        bool IsReadOnly { get; }
        StructurallyEditableDocumentCheckpoint CreateCheckpoint(EditorConnection connection);
        void CloseView();
        void RequestReparse();
        /// <summary>Shows the assistant's changes in the editor for review.</summary>
        DravidorDevTools.Editor.IChangesetSession ShowChangeset(ChangesetModel model);
    }
}

namespace DravidorDevTools.Editor
{
    public delegate void ChangesetSessionEventHandler(object sender, EditorCommand command);

    public enum ParseInvalidationKind
    {
        Partial,
        Full,
    }

    /// <summary>A review session shown in an editor.</summary>
    public partial interface IChangesetSession
    {
        ChangesetModel ViewHost { get; }
        bool IsDeferred { get; }
        void SetUndoEnabled(bool enabled);
        event ChangesetSessionEventHandler ParseCompleted;
        void StartParse();
        void FlushPending();
    }
}

namespace DravidorDevTools.Editor.Interfaces
{
    /// <summary>A saved state of a document's undo history.</summary>
    public partial interface IUndoStateReference
    {
        bool HasEditsSince { get; }
        void RevertToState();
    }

    public partial class EditorConnection
    {
    }

    /// <summary>A document's text at a point of its undo history.</summary>
    public partial class StructurallyEditableDocumentCheckpoint
    {
        public readonly IUndoStateReference UndoState;
        public readonly string Text;

        public StructurallyEditableDocumentCheckpoint(IUndoStateReference undoState, string text, object metadata)
        {
            UndoState = undoState;
            Text = text;
        }
    }
}

namespace Dravidor.GUI.Portable.Dialogs
{
    public enum CommonDialogResult
    {
        None,
        OK,
        Cancel,
        Yes,
        No,
    }

    /// <summary>Asks the user a question on the GUI thread.</summary>
    public partial interface IUserPrompt
    {
        bool? AskUser(string message);
        bool ResolveYesNoAsk(ref Dravidor.Core.Settings.YesNoAsk setting, string message);
    }
}
