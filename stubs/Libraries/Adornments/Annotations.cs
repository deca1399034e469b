// Stand-in for the editor library's code-annotation contracts (annotation manager, annotated documents, line sources and their adornments), which no registry serves.
using System;
using System.Collections.Generic;
using System.Windows;
using VisualGDBExtensibility;

namespace DravidorDevTools.Editor.Coordinates
{
    /// <summary>The editors' side of code annotations: the documents whose annotations they show.</summary>
    public partial interface CodeAnnotationManager
    {
        void DocumentAdded(IAnnotatedDocument document);
        void DocumentRemoved(IAnnotatedDocument document);
        void EnableCppAdornments();
    }

    /// <summary>What a buffer's language service shows between its lines.</summary>
    public partial interface ILineSource
    {
        void AddChangeHandler(Action handler);
        void RemoveChangeHandler(Action handler);
        IEnumerable<ILineAdornment> GetAdornments(SourceRange[] ranges);
    }
}

namespace VisualGDBExtensibility
{
    /// <summary>How a document's annotations are shown in the editor of a file.</summary>
    public enum AnnotationMode
    {
        Inactive,
        Adornments,
        AdornmentsSeparatedByPanel,
    }

    /// <summary>A document (a profiler report, a coverage run, ...) that annotates source files.</summary>
    public partial interface IAnnotatedDocument
    {
        AnnotationMode GetMode(string filePath);
        /// <summary>The annotations shown above the lines of the file.</summary>
        IEnumerable<ILineAdornment> GetOverLineAnnotations(string filePath);
        event Action OverLineAnnotationsChanged;
    }

    /// <summary>An annotation anchored to a position of a file.</summary>
    public partial interface ILineAdornment
    {
        DravidorDevTools.Editor.Coordinates.SourceCoordinates GetLocationInEditorCoordinates();
        double GetHeight();
    }

    /// <summary>An annotation that builds its own WPF element.</summary>
    public partial interface IAdornmentElementHost
    {
        FrameworkElement BuildAdornmentUI();
        void OnAdornmentRemoved(FrameworkElement element);
    }
}
