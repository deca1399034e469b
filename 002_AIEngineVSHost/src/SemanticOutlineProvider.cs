/*
 * Holds a document's host, parser and text and produces its semantic outline on demand, computing
 * it once and caching the wrapped result.
 */
using DravidorDevTools.Parsing.SemanticOutline;

internal class SemanticOutlineProvider : ISemanticDocument
{
    readonly SourceDocumentRequest _Host;
    readonly OutlineParser _Parser;
    SourceText _Text;
    CodeProject _Project;
    WrappedSemanticOutline _Outline;

    public SourceDocumentRequest Host => _Host;

    public ISemanticOutlineParser Parser => _Parser;

    public SemanticOutlineProvider(SourceDocumentRequest host, OutlineParser parser, SourceText text, CodeProject project, WrappedSemanticOutline outline)
    {
        _Host = host;
        _Parser = parser;
        _Text = text;
        _Project = project;
        _Outline = outline;
    }

    public WrappedSemanticOutline GetSemanticOutline(OperationContext context)
    {
        // An outline passed to the constructor is returned as is; otherwise the first call parses
        // the file and later calls reuse the cached outline.
        return _Outline ?? (_Outline = WrappedSemanticOutline.Wrap(Parser.ComputeSemanticOutline(CreateOutlineRequest(), context)));
    }

    SemanticOutlineRequest CreateOutlineRequest() => new SemanticOutlineRequest(FilePath, -1, Host);

    public string FilePath => _Text.Path;
}
