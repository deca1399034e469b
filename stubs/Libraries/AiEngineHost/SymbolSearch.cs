// Stand-in for the code engine's symbol-search types (DravidorDevTools.Parsing.SemanticOutline): search queries and results,
// symbol names and IDs, and the reader of the engine's binary symbol lists.
using System;
using System.IO;
using System.Linq;
using System.Text;
using DravidorDevTools.Documents;

namespace DravidorDevTools.Parsing.SemanticOutline
{
    [Flags]
    public enum NameMatchTypes
    {
        None = 0,
        AllCurrentFileReferences = 1,
        CurrentFileSymbols = 2,
    }

    /// <summary>What the assistant searches for: a token, in which kinds of names, from which file.</summary>
    public partial class ChangesetQuery
    {
        public DocumentPath FileName;
        public string Token;
        public NameMatchTypes Types;
        /// <summary>The engine's object of the current file (a ProjectFile), when it has one.</summary>
        public object Metadata;

        public bool Includes(NameMatchTypes type) => (Types & type) != 0;
    }

    public partial interface IChangesetSource
    {
        event Action<SearchResult> ResultFound;
        SemanticCompletionResult Search(OperationContext context);
    }

    public partial class SemanticCompletionResult
    {
        public bool FileCompletionIsIncomplete;
        public SearchResult BestMatch;
    }

    public enum SourceSymbolTypes
    {
        Function,
        Class,
        Variable,
    }

    public enum SymbolKind
    {
        Method,
        Class,
        Field,
    }

    public static partial class SymbolKindConverter
    {
        public static SymbolKind Convert(SourceSymbolTypes type) => type == SourceSymbolTypes.Class ? SymbolKind.Class : type == SourceSymbolTypes.Variable ? SymbolKind.Field : SymbolKind.Method;
    }

    public partial class DriverSpecificSymbolID
    {
        public readonly string PrimaryName;

        public DriverSpecificSymbolID(string primaryName)
        {
            PrimaryName = primaryName;
        }
    }

    public enum SymbolNameParts
    {
        LocalShortName,
        ParentShortName,
    }

    /// <summary>A C++ name split at "::".</summary>
    public partial class QualifiedSymbolName
    {
        public readonly string[] Namespaces;

        QualifiedSymbolName(string[] parts)
        {
            Namespaces = parts;
        }

        public static QualifiedSymbolName Parse(string name) => new QualifiedSymbolName(name.Split(new[] { "::" }, StringSplitOptions.None));

        public static DriverSpecificSymbolID ParseSymbolID(string id) => new DriverSpecificSymbolID(id);

        public static DriverSpecificSymbolID MakeDriverSpecificID(string name) => new DriverSpecificSymbolID(name);

        public string GetShortName(SymbolNameParts part) => Namespaces.LastOrDefault();

        public QualifiedSymbolName GetParentName() => new QualifiedSymbolName(Namespaces.Take(Namespaces.Length - 1).ToArray());
    }

    public partial class SearchResult
    {
        public readonly DocumentPath Document;

        protected SearchResult(DocumentPath document)
        {
            Document = document;
        }

        public partial class FileMatch : SearchResult
        {
            public readonly bool IsOpen;

            public FileMatch(DocumentPath document, bool isOpen) : base(document)
            {
                IsOpen = isOpen;
            }
        }

        public partial class SymbolMatch : SearchResult
        {
            public readonly DriverSpecificSymbolID SymbolID;
            public readonly string DisplayName;

            public SymbolMatch(DocumentPath document, DriverSpecificSymbolID id, SymbolKind kind, string language, string displayName, string parent, bool isBest) : base(document)
            {
                SymbolID = id;
                DisplayName = displayName;
            }
        }
    }

    /// <summary>Reads the engine's binary lists: little-endian ints, length-prefixed UTF-8 strings and tagged objects.</summary>
    public partial class BinaryDataReader
    {
        public readonly byte[] Data;
        readonly BinaryReader _Reader;

        public BinaryDataReader(byte[] data, int offset, int length)
        {
            Data = data;
            _Reader = new BinaryReader(new MemoryStream(data, offset, length < 0 ? data.Length - offset : length), Encoding.UTF8);
        }

        public int ReadInt() => _Reader.ReadInt32();

        public string ReadString() => _Reader.ReadString();

        /// <summary>An object is a type tag (0 null, 1 int, 2 string) followed by its value.</summary>
        public object ReadObject()
        {
            switch (_Reader.ReadByte())
            {
                case 0: return null;
                case 1: return _Reader.ReadInt32();
                case 2: return _Reader.ReadString();
                default: throw new InvalidDataException("Unknown object tag");
            }
        }
    }
}

namespace Dravidor.Core.Tools
{
    public partial class CompletionResultSet
    {
        /// <summary>How well a name matches typed text; lower is better.</summary>
        public enum MatchType
        {
            Exact,
            Prefix,
            PrefixIgnoringCase,
            Substring,
            NoMatch,
        }

        /// <summary>Matches a name against typed text whose lower-cased first character is given; an empty text matches every name.</summary>
        public static MatchType? Match(string name, string text, char firstChar)
        {
            if (name == null)
                return null;
            if (string.IsNullOrEmpty(text))
                return MatchType.Prefix;
            if (firstChar != '\0' && name.IndexOf(firstChar.ToString(), StringComparison.OrdinalIgnoreCase) < 0)
                return MatchType.NoMatch;
            if (name == text)
                return MatchType.Exact;
            if (name.StartsWith(text, StringComparison.Ordinal))
                return MatchType.Prefix;
            if (name.StartsWith(text, StringComparison.OrdinalIgnoreCase))
                return MatchType.PrefixIgnoringCase;
            return name.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0 ? MatchType.Substring : MatchType.NoMatch;
        }
    }
}
