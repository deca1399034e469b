// Stand-in for the code engine's semantic outline types (DravidorDevTools.Parsing.SemanticOutline). The outline parser is a
// plain stand-in for the C/C++ parser: it lists the classes, structs and function definitions it finds in the file's text.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using DravidorDevTools.Documents;

namespace DravidorDevTools.Parsing.SemanticOutline
{
    /// <summary>Lets a long operation see that its caller gave up.</summary>
    public partial class OperationContext
    {
        readonly CancellationToken _Token;

        public OperationContext(CancellationToken token = default)
        {
            _Token = token;
        }

        public bool IsAborted() => _Token.IsCancellationRequested;
    }

    /// <summary>A source file's text as the engine holds it, with its path when it came from a project.</summary>
    public partial class SourceText
    {
        public string Path { get; set; }

        public SourceText(string text)
        {
        }
    }

    /// <summary>The code engine's model of one project.</summary>
    public partial class CodeProject
    {
    }

    /// <summary>The document an outline is asked for.</summary>
    public partial class SourceDocumentRequest
    {
        public readonly DocumentPath Path;

        public SourceDocumentRequest(DocumentPath path, ProjectFile file, DocumentPath contextPath)
        {
            Path = path;
        }
    }

    public partial class SemanticOutlineRequest
    {
        public readonly string FilePath;
        public readonly SourceDocumentRequest Document;

        public SemanticOutlineRequest(string filePath, int version, SourceDocumentRequest document)
        {
            FilePath = filePath;
            Document = document;
        }
    }

    public enum SemanticOutlineNodeKind
    {
        Function,
        Class,
    }

    public partial class SemanticOutlineNode
    {
        public string Name;
        public SemanticOutlineNodeKind Kind;
        /// <summary>Zero-based line of the node's name.</summary>
        public int Line;
    }

    public partial class SemanticOutline
    {
        public SemanticOutlineNode[] Nodes;
    }

    /// <summary>An outline as the assistant reads it.</summary>
    public partial class WrappedSemanticOutline
    {
        public readonly SemanticOutline Outline;

        WrappedSemanticOutline(SemanticOutline outline)
        {
            Outline = outline;
        }

        public static WrappedSemanticOutline Wrap(SemanticOutline outline) => outline == null ? null : new WrappedSemanticOutline(outline);
    }

    public partial interface ISemanticOutlineParser
    {
        SemanticOutline ComputeSemanticOutline(SemanticOutlineRequest request, OperationContext context);
    }

    public partial interface ISemanticDocument
    {
        SourceDocumentRequest Host { get; }
        ISemanticOutlineParser Parser { get; }
        string FilePath { get; }
        WrappedSemanticOutline GetSemanticOutline(OperationContext context);
    }

    /// <summary>Plain stand-in for the C/C++ engine's outline parser, reading the file named by the request.</summary>
    public partial class OutlineParser : ISemanticOutlineParser
    {
        static readonly Regex Definition = new Regex(
            @"^[ \t]*(?:(?<kind>class|struct)[ \t]+(?<name>\w+)[^;{()]*\{|[\w:<>\*&, \t]*?[\w\*&>][ \t\*&]+(?<name>[~\w]+(?:::[~\w]+)*)[ \t]*\([^;{}]*\)\s*(?:const\s*)?\{)",
            RegexOptions.Multiline);

        static readonly string[] Keywords = { "if", "while", "for", "switch", "return", "else" };

        public SemanticOutline ComputeSemanticOutline(SemanticOutlineRequest request, OperationContext context)
        {
            string text = File.ReadAllText(request.FilePath ?? request.Document.Path.FullPath);
            var nodes = new List<SemanticOutlineNode>();
            foreach (Match m in Definition.Matches(text))
            {
                if (context?.IsAborted() == true)
                    throw new OperationCanceledException();
                var name = m.Groups["name"];
                if (Keywords.Contains(name.Value))
                    continue;
                nodes.Add(new SemanticOutlineNode
                {
                    Name = name.Value,
                    Kind = m.Groups["kind"].Success ? SemanticOutlineNodeKind.Class : SemanticOutlineNodeKind.Function,
                    Line = text.Take(name.Index).Count(c => c == '\n'),
                });
            }
            return new SemanticOutline { Nodes = nodes.ToArray() };
        }
    }
}
