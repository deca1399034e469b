// Plain stand-in for the C/C++ code engine's lexer and symbol index: it computes tokens, identifiers and function declarations from the buffer's text alone.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace CppProjectEngine
{
    public enum CppTokenKind
    {
        Text,
        Keyword,
        Identifier,
        Comment,
        String,
        Number,
        Operator,
        Delimiter,
    }

    /// <summary>A token of a line: columns Start to End, both included.</summary>
    public struct CppToken
    {
        public int Start;
        public int End;
        public CppTokenKind Kind;
    }

    public static partial class CppTextEngine
    {
        /// <summary>The line state after a line that ends inside a block comment.</summary>
        public const int InBlockComment = 1;

        static readonly HashSet<string> Keywords = new HashSet<string>(
            ("auto break case char const continue default do double else enum extern float for goto if inline int long register " +
             "return short signed sizeof static struct switch typedef union unsigned void volatile while bool class namespace " +
             "template typename public private protected virtual new delete this true false nullptr using operator").Split(' '));

        public static bool IsIdentifierChar(char ch) => char.IsLetterOrDigit(ch) || ch == '_';

        /// <summary>Splits one line into tokens; state carries an open block comment from line to line.</summary>
        public static List<CppToken> TokenizeLine(string line, ref int state)
        {
            var tokens = new List<CppToken>();
            line = line ?? "";
            int i = 0;
            while (i < line.Length)
            {
                int start = i;
                char ch = line[i];
                CppTokenKind kind;
                if (state == InBlockComment || ch == '/' && i + 1 < line.Length && line[i + 1] == '*')
                {
                    int end = line.IndexOf("*/", state == InBlockComment ? i : i + 2, StringComparison.Ordinal);
                    i = end < 0 ? line.Length : end + 2;
                    state = end < 0 ? InBlockComment : 0;
                    kind = CppTokenKind.Comment;
                }
                else if (char.IsWhiteSpace(ch))
                {
                    while (i < line.Length && char.IsWhiteSpace(line[i]))
                        i++;
                    kind = CppTokenKind.Text;
                }
                else if (ch == '/' && i + 1 < line.Length && line[i + 1] == '/')
                {
                    i = line.Length;
                    kind = CppTokenKind.Comment;
                }
                else if (ch == '"' || ch == '\'')
                {
                    i++;
                    while (i < line.Length && line[i] != ch)
                        i += line[i] == '\\' ? 2 : 1;
                    i = Math.Min(i + 1, line.Length);
                    kind = CppTokenKind.String;
                }
                else if (char.IsDigit(ch))
                {
                    while (i < line.Length && (IsIdentifierChar(line[i]) || line[i] == '.'))
                        i++;
                    kind = CppTokenKind.Number;
                }
                else if (IsIdentifierChar(ch))
                {
                    while (i < line.Length && IsIdentifierChar(line[i]))
                        i++;
                    kind = Keywords.Contains(line.Substring(start, i - start)) ? CppTokenKind.Keyword : CppTokenKind.Identifier;
                }
                else
                {
                    i++;
                    kind = "(){}[];,".IndexOf(ch) >= 0 ? CppTokenKind.Delimiter : CppTokenKind.Operator;
                }
                tokens.Add(new CppToken { Start = start, End = i - 1, Kind = kind });
            }
            return tokens;
        }

        /// <summary>The distinct identifiers of the text (keywords included) that start with the prefix, sorted.</summary>
        public static string[] FindIdentifiers(string text, string prefix)
        {
            var found = new SortedSet<string>(StringComparer.Ordinal);
            int state = 0;
            foreach (var line in (text ?? "").Split('\n'))
                foreach (var token in TokenizeLine(line.TrimEnd('\r'), ref state))
                    if (token.Kind == CppTokenKind.Identifier || token.Kind == CppTokenKind.Keyword)
                    {
                        string word = line.Substring(token.Start, token.End - token.Start + 1);
                        if (word.StartsWith(prefix ?? "", StringComparison.Ordinal) && word != prefix)
                            found.Add(word);
                    }
            return found.ToArray();
        }

        /// <summary>The declarations of a function in the text: "type name(parameters)", one per declaration.</summary>
        public static FunctionDeclaration[] FindDeclarations(string text, string name)
        {
            var pattern = new Regex(@"^\s*(?<type>[A-Za-z_][\w \t\*&:<>]*?)[ \t]*\b" + Regex.Escape(name) + @"\s*\((?<args>[^()]*)\)\s*(;|\{|$)", RegexOptions.Multiline);
            return pattern.Matches(text ?? "").Cast<Match>()
                .Where(m => m.Groups["type"].Value.Trim() != "return")
                .Select(m => new FunctionDeclaration(
                    m.Groups["type"].Value.Trim(),
                    name,
                    m.Groups["args"].Value.Split(',').Select(p => p.Trim()).Where(p => p.Length > 0 && p != "void").ToArray()))
                .ToArray();
        }
    }

    public partial class FunctionDeclaration
    {
        public FunctionDeclaration(string returnType, string name, string[] parameters)
        {
            ReturnType = returnType;
            Name = name;
            Parameters = parameters;
        }

        public string ReturnType { get; }

        public string Name { get; }

        /// <summary>Each parameter as written, such as "int a".</summary>
        public string[] Parameters { get; }
    }
}
