// Stands in for the editor library's custom completion sessions (DravidorDevTools.Editor.Navigation): the session that a
// custom popup shows, the typed text it follows, and the rule that commits a suggestion.
using System;
using Microsoft.VisualStudio.TextManager.Interop;
using Dravidor.Core.Tools;
using DravidorDevTools.Editor.Coordinates;
using DravidorDevTools.Highlighting;
using CppProjectEngine.Interfaces;
using Dravidor.LanguageServices.Interfaces;

namespace DravidorDevTools.Editor.Navigation
{
    /// <summary>The typing side of a session: it sees each typed character and the text typed so far.</summary>
    public partial interface CompletionSessionBase
    {
        bool IsDisposed { get; }

        CommandResult HandleTypedChar(string text, char typedChar, int index, bool nothingSelected, out bool committed);

        CapturedText GetCurrentText();
    }

    /// <summary>The text typed since the session started, its range, and whether it is all identifier characters.</summary>
    public partial class CapturedText
    {
        public CapturedText(string text, SourceRange range, bool isIdentifier)
        {
        }
    }

    /// <summary>Reads and writes the word being completed.</summary>
    public static partial class SuggestionText
    {
        /// <summary>The text from the start of the word to the caret; the range is set to it.</summary>
        public static string b(ISourceEditor editor, SourceCoordinates start, ref SourceRange range, ref bool changed, ExtentProvider log)
        {
            var caret = editor.CaretCoordinates;
            if (caret.Line != start.Line || caret.CharOffset < start.CharOffset)
            {
                changed = true;
                range = new SourceRange(caret, caret);
                return "";
            }
            range = new SourceRange(start, caret);
            return editor.GetTextInRange(range, false);
        }

        /// <summary>Replaces the identifier characters before the caret by the completion.</summary>
        public static void e(ISourceEditor editor, string completion, bool keepSuffix)
        {
            var caret = editor.CaretCoordinates;
            string before = editor.GetTextInRange(new SourceRange(new SourceCoordinates(caret.Line, 0), caret), false) ?? "";
            int start = before.Length;
            while (start > 0 && CharUtil.b(before[start - 1]))
                start--;
            editor.ReplaceRange(new SourceRange(new SourceCoordinates(caret.Line, start), caret), completion);
        }
    }

    /// <summary>A completion session shown by a custom popup over the query's results.</summary>
    public partial class SuggestionSession : CompletionSessionData, IDisposable
    {
        public readonly CompletionResultSet Results;
        public readonly CompletionSessionBase TypingSession;

        public event EventHandler Disposed;

        public bool IsDisposed { get; private set; }

        public SuggestionSession(CompletionResultSet results, CompletionSessionBase typingSession)
        {
            Results = results;
            TypingSession = typingSession;
        }

        /// <summary>The query's logger.</summary>
        public ExtentProvider z() => Results?.i ?? new ExtentProvider();

        /// <summary>
        /// Commits at once, through <paramref name="commit"/>, when complete-word finds exactly one suggestion
        /// that matches the typed text; returns whether it did.
        /// </summary>
        public bool a(ISourceEditor editor, SourceCoordinates start, bool completeWord, Func<string, int, SourceRange, bool> commit)
        {
            if (!completeWord || Results == null)
                return false;
            var range = default(SourceRange);
            bool changed = false;
            string typed = SuggestionText.b(editor, start, ref range, ref changed, z());
            var match = Results.e(typed, CompletionResultSet.m.d);
            return match.e && commit(Results.j()[match.a.c].f_2(), match.a.c, range);
        }

        public void Dispose()
        {
            if (IsDisposed)
                return;
            IsDisposed = true;
            (TypingSession as IDisposable)?.Dispose();
            Disposed?.Invoke(this, EventArgs.Empty);
        }
    }
}

namespace Dravidor.LanguageServices.Interfaces
{
    /// <summary>Where a popup goes: the view and the position in it.</summary>
    public partial class PopupRequest
    {
        public IVsTextView View;
        public SourceCoordinates Coordinates;
    }
}

namespace DravidorDevTools.Editor.Coordinates
{
    /// <summary>The custom completion popup (a GUI control of the editor library): a plain stand-in that holds the session it shows.</summary>
    public partial class CustomPresenterFactory
    {
        public DravidorDevTools.Editor.Navigation.SuggestionSession ShownSession { get; private set; }

        public PopupRequest ShownAt { get; private set; }

        public void ShowCompletionPopupForSession(DravidorDevTools.Editor.Navigation.SuggestionSession session, PopupRequest request)
        {
            ShownSession = session;
            ShownAt = request;
        }
    }
}

/// <summary>The commit rule of a query: the chosen symbol replaces the typed text.</summary>
public partial class CommitHandler : Dravidor.Core.Tools.SuggestionFilterState
{
    public bool a_4_2_2_2_2_2(Dravidor.Core.Tools.CommitRequest request) => request.Commit();
}
