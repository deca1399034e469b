// Stands in for the suggestion engine (DravidorDevTools.Editor.Suggestions, here in Dravidor.Core.Tools where its callers look): query results, symbol lists, matching.
using System;
using System.Linq;
using DravidorDevTools.Editor.Coordinates;

namespace Dravidor.Core.Tools
{
    /// <summary>What a completion query found: the symbols (f), where the typed word starts (c), a text replacement to apply first (a), the commit rule (d) and the logger (e).</summary>
    public partial struct CompletionQueryResult
    {
        public SuggestionList f;
        public SourceCoordinates c;
        public TextReplacement a;
        public SuggestionFilterState d;
        public ExtentProvider e;
    }

    /// <summary>A replacement of the text just before the caret (a, such as ".", by d, such as "->") that completion applies first.</summary>
    public partial struct TextReplacement
    {
        public string a;
        public string d;

        /// <summary>True when there is something to replace.</summary>
        public bool f() => a != null && d != null;

        /// <summary>Moves coordinates on the replaced line by the change of length.</summary>
        public void g(ref SourceCoordinates coordinates) => coordinates.CharOffset += d.Length - a.Length;
    }

    /// <summary>Decides which typed characters commit the selected symbol.</summary>
    public partial class SuggestionFilterState
    {
        /// <summary>A character that cannot be part of an identifier commits.</summary>
        public bool d_2(string text, int selection, char ch) => !(char.IsLetterOrDigit(ch) || ch == '_');
    }

    public enum DescriptionKind
    {
        Default,
        Full,
    }

    public enum ImageKey
    {
        None,
        Keyword,
        Variable,
        Function,
        Type,
        Macro,
    }

    /// <summary>One completion candidate: its inserted name (f_2), display text (a_2) and image (g_2).</summary>
    public partial class CompletionSymbol
    {
        readonly string name;
        readonly string display;
        readonly ImageKey image;
        internal readonly string Description;

        public CompletionSymbol(string name, string display, ImageKey image, string description)
        {
            this.name = name;
            this.display = display;
            this.image = image;
            Description = description;
        }

        public string f_2() => name;

        public string a_2() => display;

        public ImageKey g_2() => image;
    }

    /// <summary>The symbols a query returned, in order.</summary>
    public partial class SuggestionList
    {
        readonly CompletionSymbol[] symbols;

        public SuggestionList(CompletionSymbol[] symbols) => this.symbols = symbols ?? new CompletionSymbol[0];

        public CompletionSymbol[] u() => symbols;
    }

    /// <summary>The description of one symbol: text (j) and the two optional extra parts (k, o).</summary>
    public partial interface ISuggestionSource
    {
        string j();

        string k();

        string o();
    }

    /// <summary>The symbols of one completion session, with matching of the typed text.</summary>
    public partial class CompletionResultSet
    {
        readonly SuggestionList list;

        /// <summary>The logger of the query.</summary>
        public readonly ExtentProvider i;

        public CompletionResultSet(CompletionQueryResult result) : this(result.f, result.d, result.e)
        {
        }

        public CompletionResultSet(SuggestionList list, SuggestionFilterState filter, ExtentProvider logger)
        {
            this.list = list ?? new SuggestionList(null);
            i = logger;
        }

        public CompletionSymbol[] j() => list.u();

        public ISuggestionSource f(int index, DescriptionKind kind)
        {
            var symbol = j().TryGet(index);
            return symbol == null ? null : new Description(symbol);
        }

        /// <summary>The best match of the typed text: (a.c) the index of the first symbol that starts with it, else of the longest common prefix; (e) whether the match is unique.</summary>
        public MatchResult e(string text, m mode)
        {
            var symbols = j();
            text = text ?? "";
            int best = -1, bestLength = -1, count = 0;
            for (int n = 0; n < symbols.Length; n++)
            {
                string name = symbols[n].f_2() ?? "";
                int common = 0;
                while (common < name.Length && common < text.Length && char.ToLowerInvariant(name[common]) == char.ToLowerInvariant(text[common]))
                    common++;
                if (common == text.Length)
                    count++;
                if (common > bestLength)
                {
                    best = n;
                    bestLength = common;
                }
            }
            return new MatchResult { a = new MatchResult.Position { c = best }, e = count == 1 && bestLength == text.Length && text.Length > 0 };
        }

        public partial struct MatchResult
        {
            public Position a;
            public bool e;

            public struct Position
            {
                public int c;
            }
        }

        /// <summary>How the typed text is matched.</summary>
        public enum m
        {
            /// <summary>By prefix, ignoring case.</summary>
            d,
        }

        class Description : ISuggestionSource
        {
            readonly CompletionSymbol symbol;

            public Description(CompletionSymbol symbol) => this.symbol = symbol;

            public string j() => symbol.a_2();

            public string k() => symbol.Description;

            public string o() => null;
        }
    }

    /// <summary>The commit of a chosen symbol: the typed text from the position on is replaced by the symbol's text.</summary>
    public partial class CommitRequest
    {
        protected readonly CompletionResultSet Results;
        protected readonly ISourceEditor Editor;
        protected readonly SourceCoordinates Position;
        protected readonly int Index;
        protected readonly bool Complete;

        public CommitRequest(CompletionResultSet results, ISourceEditor editor, SourceCoordinates position, string text, int index, bool complete, char commitChar)
        {
            Results = results;
            Editor = editor;
            Position = position;
            Text = text;
            Index = index;
            Complete = complete;
        }

        /// <summary>The typed text, and once committed the text that the commit inserted.</summary>
        public string Text { get; private set; }

        /// <summary>Replaces the typed text, from the position to the caret, by the chosen symbol's name; false when none is chosen.</summary>
        internal bool Commit()
        {
            var symbol = Results?.j().TryGet(Index);
            if (!Complete || symbol == null)
                return false;
            Text = symbol.f_2();
            Editor.ReplaceRange(new SourceRange(Position, Editor.CaretCoordinates), Text);
            return true;
        }

        /// <summary>Inserts a snippet for the range; plain symbols have none.</summary>
        public virtual void InsertExpansion(object expansion, SourceRange range, bool deferred)
        {
        }

        /// <summary>Types a character after the commit, as the user would.</summary>
        public virtual void TypeCharacter(char ch)
        {
        }
    }
}
