// Stands in for the editor library's editing contracts and buffer helpers (DravidorDevTools.Editor.Coordinates): editor interfaces, token spans, span conversion.
using System;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;

namespace DravidorDevTools.Editor.Coordinates
{
    /// <summary>Maps between buffer offsets and coordinates.</summary>
    public partial interface IPositionMapper
    {
        int GetCharIndex(SourceCoordinates coordinates);

        SourceCoordinates GetCoordinatesAt(int pos);
    }

    /// <summary>Lines of a buffer and the tokens on them.</summary>
    public partial interface ISourceNavigator
    {
        int LineCount { get; }

        int GetLineLength(int line);

        TokenSpan GetTokenInfo(SourceCoordinates coords);
    }

    public partial interface ISourceRangeProvider
    {
    }

    /// <summary>Reads the text of a range.</summary>
    public partial interface ISourceTextAccess
    {
        string GetTextInRange(SourceRange range, bool tagsForEmbeddedBlocks);
    }

    /// <summary>An editor with a caret that can change the text.</summary>
    public partial interface ISourceEditor : ISourceTextAccess
    {
        SourceCoordinates CaretCoordinates { get; set; }

        void ReplaceRange(SourceRange range, string newValue);
    }

    public partial interface ISelectionProvider
    {
        SourceRange Selection { get; set; }
    }

    public partial interface IFormattingScope : IDisposable
    {
    }

    public partial interface IFormattingScopeProvider
    {
        IFormattingScope GetCompoundActions();
    }

    /// <summary>Base of the scopes that end when disposed.</summary>
    public partial class DisposableScope : IDisposable
    {
        public virtual void Dispose()
        {
        }
    }

    /// <summary>The token (or line state, for a negative column) at a position and its column span.</summary>
    public partial struct TokenSpan
    {
        public TokenSpan(int token, int startIndex, int endIndex)
        {
        }
    }

    /// <summary>How an editor holds its document: a temporary (preview) view, the active document, or another view.</summary>
    public enum FocusState
    {
        Regular,
        ActiveDocument,
        Temporary,
    }

    public enum ViewEventKind
    {
        FileClosed,
        FocusLost,
        FocusGained,
        Temporary,
    }

    public partial class AccessChangedEventArgs : EventArgs
    {
        public AccessChangedEventArgs(ViewEventKind kind)
        {
        }
    }

    /// <summary>A command about to run in a view; a handler sets Handled to stop it.</summary>
    public partial class CommandEventArgs : EventArgs
    {
        public bool Handled;
    }

    /// <summary>Native memory for one VARIANT, cleared and freed on dispose.</summary>
    public sealed partial class VariantBuffer : IDisposable
    {
        // A VARIANT is 16 bytes on 32-bit and 24 on 64-bit processes.
        public readonly IntPtr Pointer = Marshal.AllocCoTaskMem(24);

        public void Dispose()
        {
            if (Pointer != IntPtr.Zero)
                Marshal.FreeCoTaskMem(Pointer);
        }
    }

    /// <summary>Conversions between ranges and the IDE's spans, and range reads and writes on a buffer.</summary>
    public static partial class SpanConverter
    {
        public static TextSpan ToTextSpan(SourceRange range) => new TextSpan
        {
            iStartLine = range.InclusiveStart.Line,
            iStartIndex = range.InclusiveStart.CharOffset,
            iEndLine = range.ExclusiveEnd.Line,
            iEndIndex = range.ExclusiveEnd.CharOffset,
        };

        public static SourceRange ToSourceRange(TextSpan span) => new SourceRange(new SourceCoordinates(span.iStartLine, span.iStartIndex), new SourceCoordinates(span.iEndLine, span.iEndIndex));

        /// <summary>Clips a range to the buffer, so that EntireDocument reads the whole text.</summary>
        static SourceRange Clip(IVsTextLines lines, SourceRange range)
        {
            ErrorHandler.ThrowOnFailure(lines.GetLineCount(out int count));
            SourceCoordinates clip(SourceCoordinates c)
            {
                int line = Math.Max(0, Math.Min(c.Line, count - 1));
                ErrorHandler.ThrowOnFailure(lines.GetLengthOfLine(line, out int len));
                int col = c.Line > line ? len : Math.Max(0, Math.Min(c.CharOffset, len));
                return new SourceCoordinates(line, col);
            }
            return new SourceRange(clip(range.InclusiveStart), clip(range.ExclusiveEnd));
        }

        /// <summary>The text of the range; the flag asks for embedded blocks to be marked, which plain buffers do not have.</summary>
        public static string GetRangeContents(IVsTextLines lines, SourceRange range, bool tagsForEmbeddedBlocks)
        {
            range = Clip(lines, range);
            ErrorHandler.ThrowOnFailure(lines.GetLineText(range.InclusiveStart.Line, range.InclusiveStart.CharOffset, range.ExclusiveEnd.Line, range.ExclusiveEnd.CharOffset, out string text));
            return text;
        }

        public static void ReplaceRange(IVsTextLines lines, SourceCoordinates start, SourceCoordinates end, string text)
        {
            text = text ?? "";
            IntPtr native = Marshal.StringToCoTaskMemUni(text);
            try
            {
                ErrorHandler.ThrowOnFailure(lines.ReplaceLines(start.Line, start.CharOffset, end.Line, end.CharOffset, native, text.Length, new TextSpan[1]));
            }
            finally
            {
                Marshal.FreeCoTaskMem(native);
            }
        }
    }
}
