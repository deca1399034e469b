// Stands in for the code engine's completion parse (IParser, SourceParseRequest), the session data of the modern editor's completion list, its filter-bar buttons (ICategoryFilterButton) and symbol flags (CompletionSymbolFlags).
using System;
using System.Linq;
using Dravidor.Core.Tools;
using DravidorDevGUI.Suggestions;
using DravidorDevTools.Editor.Coordinates;

namespace DravidorDevGUI.Suggestions
{
    /// <summary>A toggle of the completion list's filter bar.</summary>
    public partial interface ICategoryFilterButton
    {
        string Text { get; }
        char AccessKey { get; }
        ImageKey Icon { get; }
        bool IsVisible { get; }
        bool IsChecked { get; set; }
        object Tag { get; set; }
    }
}

namespace DravidorDevGUI.Suggestions
{
    /// <summary>The description of a completion item (a GUI control of the editor library): a plain stand-in whose text is the hint's text and description.</summary>
    public partial class SuggestionDescriptionPopup
    {
        readonly ISuggestionSource hint;

        public SuggestionDescriptionPopup(object resources, ISuggestionSource hint, object context) => this.hint = hint;

        public override string ToString() => string.Join(Environment.NewLine, new[] { hint.j(), hint.k(), hint.o() }.Where(t => !string.IsNullOrEmpty(t)));
    }
}

namespace DravidorDevTools.Editor.Suggestions
{
    [Flags]
    public enum CompletionSymbolFlags
    {
        None = 0,
        Highlighted = 1,
    }
}

namespace Dravidor.Core.Tools
{
    public partial class CompletionSymbol
    {
        public DravidorDevTools.Editor.Suggestions.CompletionSymbolFlags Flags;

        public DravidorDevTools.Editor.Suggestions.CompletionSymbolFlags GetFlags() => Flags;

        /// <summary>How often the symbol was committed.</summary>
        public int UseCount;

        public void RecordUsage() => UseCount++;
    }
}

namespace CppProjectEngine.Interfaces
{
    public static partial class ImageListExtensions
    {
        /// <summary>The bitmap of an image; the list holds image indexes only, so there is none.</summary>
        public static System.Drawing.Image ToWinformsBitmap(this ILanguageServiceImageList list, ImageKey key) => null;
    }

    public partial class CompletionRequestInfo
    {
        /// <summary>Where the typed word starts.</summary>
        public readonly SourceCoordinates Position;

        public CompletionRequestInfo(object targetOptions, object scope, SourceCoordinates position, object tokenType, object context) => Position = position;
    }

    public partial class CompletionSessionData
    {
        public readonly CompletionResultSet Suggestions;

        public CompletionSessionData()
        {
        }

        public CompletionSessionData(CompletionResultSet suggestions) => Suggestions = suggestions;

        public ICategoryFilterButton[] GetCategoriesForToolbar(bool visibleOnly) => new ICategoryFilterButton[0];

        /// <summary>The symbols whose names start with the typed text (ignoring case), and the best match to select.</summary>
        public FilteredList UpdateList(string filter)
        {
            var symbols = Suggestions.j();
            var entries = Enumerable.Range(0, symbols.Length).Where(i => (symbols[i].f_2() ?? "").StartsWith(filter ?? "", StringComparison.OrdinalIgnoreCase)).Select(i => new Entry { Index = i }).ToArray();
            var match = Suggestions.e(filter, CompletionResultSet.m.d);
            return new FilteredList { filteredItems = new EntryList { Entries = entries }, selection = (entries.Length == 0 ? -1 : match.a.c, match.e) };
        }

        public struct Entry
        {
            public int Index;
        }

        public class EntryList
        {
            public Entry[] Entries;
        }

        public class FilteredList
        {
            public EntryList filteredItems;
            internal (int index, bool inferSelectionFromText) selection;

            public (int index, bool inferSelectionFromText) GetSelection() => selection;
        }
    }
}

/// <summary>A parse request of the code engine; the parser fills in the result.</summary>
public partial class SourceParseRequest
{
    /// <summary>A completion request at the position of <see cref="Info"/> in <see cref="Document"/>.</summary>
    public partial class CodeComplete : SourceParseRequest
    {
        public readonly CppProjectEngine.Interfaces.CompletionRequestInfo Info;
        public readonly ISourceEditor Document;
        public CodeCompleteResult Result;

        public CodeComplete(object configurationKey, CppProjectEngine.Interfaces.CompletionRequestInfo info, ISourceEditor document, object a, object b, bool isMacro)
        {
            Info = info;
            Document = document;
        }
    }

    /// <summary>The symbols that a completion request found.</summary>
    public partial class CodeCompleteResult
    {
        public CompletionSymbol[] Symbols;

        public CompletionQueryResult ToSuggestions(ISourceEditor document, SourceCoordinates start) => new CompletionQueryResult { f = new SuggestionList(Symbols), c = start, d = new CommitHandler() };
    }
}

/// <summary>The code engine's parser.</summary>
public partial interface IParser
{
    void SendParseRequest(SourceParseRequest request);
}

public partial class ExtentProvider
{
    public void LogMessage(string message) => LogMessage(message, LogLevel.Trace);
}

public static partial class DisposableHelper
{
    public static void DisposeAndNull<T>(ref T item) where T : class, IDisposable
    {
        item?.Dispose();
        item = null;
    }
}

namespace Dravidor.GUI.WPF
{
    public static partial class WPFTools
    {
        /// <summary>Converts a bitmap to a WPF image through a PNG stream.</summary>
        public static System.Windows.Media.Imaging.BitmapSource ToWPFImage(System.Drawing.Image image)
        {
            var stream = new System.IO.MemoryStream();
            image.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
            stream.Position = 0;
            return System.Windows.Media.Imaging.BitmapFrame.Create(stream, System.Windows.Media.Imaging.BitmapCreateOptions.None, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
        }
    }
}
