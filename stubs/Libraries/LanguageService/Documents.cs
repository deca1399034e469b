// Stands in for the editor library's document tracking (DravidorDevTools.Documents): paths, tracked buffers, reparse reasons.
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.TextManager.Interop;

namespace DravidorDevTools.Documents
{
    public partial struct DocumentPath
    {
        /// <summary>A path that names a file: rooted.</summary>
        public bool IsValid => FullPath != null && System.IO.Path.IsPathRooted(FullPath);
    }

    public partial class PathChangedEventArgs : EventArgs
    {
        public DocumentPath NewPath { get; }
    }

    /// <summary>An editor buffer that the document registry follows.</summary>
    public partial interface ITrackedBuffer
    {
    }

    /// <summary>A source file opened in an editor, as the document registry knows it.</summary>
    public partial interface IOpenedSourceFile : Dravidor.LanguageServices.Interfaces.SourceDocument
    {
        DocumentPath Path { get; }

        string GetText();
    }

    public partial interface IFileChangeHandler
    {
    }

    /// <summary>An edit to forward to a parser.</summary>
    public partial class EditRequest
    {
    }

    [Flags]
    public enum TrackingFlags
    {
        None = 0,
        ReparseOnClose = 1,
    }

    [Flags]
    public enum ReparseReason
    {
        None = 0,
        PathChanged = 1,
        DropExtension = 2,
        Force = 4,
    }

    public partial struct IndentationSettings
    {
        public int IndentSize;

        public IndentationSettings(int indentSize, bool insertTabs)
        {
            IndentSize = indentSize;
        }
    }

    public static partial class DisposeUtils
    {
        /// <summary>Disposes the object, if any, and clears the reference.</summary>
        public static void Release<T>(ref T obj) where T : class
        {
            var o = obj;
            obj = null;
            (o as IDisposable)?.Dispose();
        }
    }

    /// <summary>The buffers opened in the editor, each with the source file object attached to it.</summary>
    public partial class TextBufferRegistry
    {
        readonly Dictionary<IVsTextLines, TrackedBuffer> buffers = new Dictionary<IVsTextLines, TrackedBuffer>();

        public TrackedBuffer ActiveDocument { get; set; }

        public TrackedBuffer FindBuffer(IVsTextLines lines)
        {
            if (lines == null)
                return null;
            buffers.TryGetValue(lines, out var buffer);
            return buffer;
        }

        /// <summary>Starts following a buffer opened in the editor and returns its record.</summary>
        public TrackedBuffer Track(IVsTextLines lines, string path)
        {
            var buffer = FindBuffer(lines);
            if (buffer == null)
                buffers[lines] = buffer = new TrackedBuffer(lines);
            return buffer;
        }

        public partial class TrackedBuffer : ITrackedBuffer
        {
            public TrackedBuffer(IVsTextLines lines)
            {
                TextLines = lines;
            }

            public IVsTextLines TextLines { get; }

            public IOpenedSourceFile SourceFile { get; set; }

            public event Action<ITrackedBuffer, PathChangedEventArgs> PathChanged;

            public event Action<ITrackedBuffer, EventArgs> Closing;
        }
    }
}
