// Plain stand-in for the C/C++ code engine's language definition and per-file extension, which the engine library supplies in the product: it tokenizes and finds symbols through the stand-in engine (CppProjectEngine.CppTextEngine), from the buffer's text only.
using System;
using System.Collections.Generic;
using System.Linq;
using CppProjectEngine;
using CppProjectEngine.Interfaces;
using Dravidor.Core.Tools;
using Dravidor.LanguageServices.Interfaces;
using Dravidor.ProjectSystems.CodeModel.Reconstructed;
using DravidorDevTools.Editor.Coordinates;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;

/// <summary>The C/C++ language as the code engine describes it.</summary>
class CppLanguageDefinition : ILanguageService
{
	/// <summary>
	/// Made once per definition; DebugLogger hands out this same instance on every read.
	/// </summary>
	readonly ExtentProvider logger = new ExtentProvider();

	/// <summary>
	/// The parser is created once and reused for every request sent through this definition.
	/// </summary>
	public ICodeParser Parser { get; } = new CppParser();

	public CommenterInfo Commenter => new CommenterInfo { LineStart = "//", BlockStart = "/*", BlockEnd = "*/", UseLineComments = true };

	public Dravidor.LanguageServices.Interfaces.ColorableItem[] ColorableItems => new Dravidor.LanguageServices.Interfaces.ColorableItem[0];

	public Tokenizer GetTokenizer() => new CppTokenizer();

	public string Name => "C/C++";

	/// <summary>
	/// Uses the file-dialog filter format, where the text before '|' is the label and the text
	/// after it lists the patterns, separated by ';'.
	/// </summary>
	public string FormatFilterList => "C/C++ files (*.c;*.cpp;*.h)|*.c;*.cpp;*.h";

	/// <summary>
	/// Each call makes a new extension bound to the given document; nothing is cached, so two calls
	/// for one document give two extensions.
	/// </summary>
	public LanguageService CreateSourceFileExtension(SourceDocument document) => new CppSourceExtension(document);

	public ExtentProvider DebugLogger => logger;

	public bool SupportsExtendedCompletionInterfaces => false;

	public void OnWrapperAttached(CompletionHost host)
	{
	}

	public ImageEnumInfo[] ExtraImageEnumsForImageList => new ImageEnumInfo[0];

	public bool SupportAutoBracesAroundSelection => true;

	public IDiagnosticImageList ImageListProvider => null;

	public ICodeMapBackend CodeMapBackend => null;

	public bool SupportsSecondaryParsingThread => false;

	public ReparseSettings AdaptiveReparseSettings => default(ReparseSettings);

	public bool ShouldCancelParse(ParseReasonWrapper reason) => false;

	public IDisposable SuppressTopLevelBarChanges() => null;

	public void Dispose()
	{
	}
}

/// <summary>The engine's parser: a completion request gets the identifiers of the document's text that start with the typed word.</summary>
class CppParser : ICodeParser, IParser
{
	/// <summary>Nothing asks the stand-in engine for a parse of a whole file.</summary>
	public ParseResult ParseFile(IParseContext context, bool isBackground) => null;

	/// <summary>
	/// Only code-completion requests are answered, and the answer is written onto the request
	/// object itself before the method returns; any other request returns with no result set.
	/// </summary>
	public void SendParseRequest(SourceParseRequest request)
	{
		if (!(request is SourceParseRequest.CodeComplete complete))
			return;
		// start is the position recorded in the completion info, where the word being completed
		// begins; caret is where the user currently is.
		SourceCoordinates start = complete.Info.Position, caret = complete.Document.CaretCoordinates;
		// The prefix is the text between start and caret only when both are on one line and the
		// caret is past start. For example, start (5,4) and caret (5,7) give the three characters
		// typed so far; a caret on another line or at start gives "".
		string prefix = caret.Line == start.Line && caret.CharOffset > start.CharOffset ? complete.Document.GetTextInRange(new SourceRange(start, caret), false) : "";
		// The whole buffer text is searched, so the candidates come only from the identifiers in
		// this document.
		string text = complete.Document.GetTextInRange(SourceRange.EntireDocument, false);
		// FindSymbols turns every match into a CompletionSymbol that uses the name for both its
		// first two values and the Variable image, whatever the identifier really is.
		complete.Result = new SourceParseRequest.CodeCompleteResult { Symbols = FindSymbols(text, prefix) };
	}

	/// <summary>The identifiers of the text that start with the prefix, as completion symbols.</summary>
	internal static CompletionSymbol[] FindSymbols(string text, string prefix) =>
		CppTextEngine.FindIdentifiers(text, prefix).Select(name => new CompletionSymbol(name, name, ImageKey.Variable, null)).ToArray();
}

/// <summary>Colours a line from the engine's tokens.</summary>
class CppTokenizer : Tokenizer
{
	/// <summary>
	/// The ref state goes straight to the engine, so whatever it leaves at the end of one line is
	/// where the next line starts; lines must be fed in order, each with the state returned for the
	/// line before.
	/// </summary>
	public IEnumerable<ScannedToken> TokenizeLine(TextSourceBase source, string line, ref int state, LanguageService service)
	{
		return CppTextEngine.TokenizeLine(line, ref state).Select(ToScannedToken).ToList();
	}

	static ScannedToken ToScannedToken(CppToken token)
	{
		// Delimiters and operators get plain text colour, and numbers get the Literal type but the
		// Number colour; any kind not listed becomes whitespace in plain colour.
		switch (token.Kind)
		{
			case CppTokenKind.Keyword: return new ScannedToken(token.Start, token.End, TokenType.Keyword, TokenColor.Keyword);
			case CppTokenKind.Identifier: return new ScannedToken(token.Start, token.End, TokenType.Identifier, TokenColor.Identifier);
			case CppTokenKind.Comment: return new ScannedToken(token.Start, token.End, TokenType.Comment, TokenColor.Comment);
			case CppTokenKind.String: return new ScannedToken(token.Start, token.End, TokenType.String, TokenColor.String);
			case CppTokenKind.Number: return new ScannedToken(token.Start, token.End, TokenType.Literal, TokenColor.Number);
			case CppTokenKind.Delimiter: return new ScannedToken(token.Start, token.End, TokenType.Delimiter, TokenColor.Text);
			case CppTokenKind.Operator: return new ScannedToken(token.Start, token.End, TokenType.Operator, TokenColor.Text);
			default: return new ScannedToken(token.Start, token.End, TokenType.WhiteSpace, TokenColor.Text);
		}
	}
}

/// <summary>The engine's view of one source file: what the text before the caret asks for, and tooltips.</summary>
class CppSourceExtension : LanguageService
{
	readonly SourceDocument document;

	public CppSourceExtension(SourceDocument document) => this.document = document;

	/// <summary>After "." or "->" the member list, after "(" parameter info.</summary>
	public ScannedToken GetCompletionDetails(TextSourceBase source, string text)
	{
		// Null is treated as empty text so that the length arithmetic and the suffix checks below
		// cannot throw.
		text = text ?? "";
		// The token starts and ends on the last character, so "p->" (length 3) gives 2..2;
		// Math.Max keeps empty text at 0..0 instead of -1.
		var details = new ScannedToken(Math.Max(0, text.Length - 1), Math.Max(0, text.Length - 1), TokenType.Text, TokenColor.Text);
		string trimmed = text.TrimEnd();
		// "." and "->" are tested on the raw text, so "a. " with a trailing space asks for
		// nothing, while "(" and "," are tested after trimming, so "f(a, " still asks for
		// parameter info. A member-list match wins over the parameter check.
		if (text.EndsWith(".") || text.EndsWith("->"))
			details.Actions = CommandAction.RetrieveCompletionList;
		else if (trimmed.EndsWith("(") || trimmed.EndsWith(","))
			details.Actions = CommandAction.RetrieveParameterInformation;
		// The token is always returned; when no suffix matched, its Actions keep their default and
		// nothing is retrieved.
		return details;
	}

	public string[] GetTooltipInformation(SourceView view, SourceCoordinates position, int count) => null;

	public IFileEncodingManager FileEncodingManager { set { } }

	public SemanticModel SemanticModel => null;

	public void ApplyEdit(SourceView view, EditOperation edit, TextChangeInfo change)
	{
	}

	public void Notify(ISourceFileEditorWithSnippets editor, char typedChar)
	{
	}

	public void OnTypeChar(SourceView view, char typedChar, ref bool handled)
	{
	}

	public bool IsDirty => false;

	public int QueryCommandStatus(SourceView view, ViewCommandId command) => 0;

	public int ExecuteCommand(SourceView view, ViewCommandId command, uint options, IntPtr input, IntPtr output) => 0;

	public void OnPositionChanged(SourceView view, int position)
	{
	}

	public SourceRange GetExtentAt(SourceView view, SourceCoordinates position) => SourceRange.Invalid;

	public string GetTooltip(SourceView view, int line, out string details)
	{
		details = null;
		return null;
	}

	public IEnumerable<SourceMarker> Format(SourceView view, SourceRange range, FormatMode mode, out SourceRange? changedRange)
	{
		changedRange = null;
		return new SourceMarker[0];
	}

	public ExtensionOwner Owner => null;

	public ILineSource Tokens => null;

	public RequestHandler CreateHandler(HandlerRequest request) => null;

	public bool CanExecute(CommandKind kind, SourceView view) => false;

	public void Execute(CommandKind kind, SourceView view, ExpansionContext context)
	{
	}

	public void GetState(SourceView view, out object state) => state = null;

	public void SetState(SourceView view, object state)
	{
	}

	public bool TryPostInvoke(System.Drawing.Point point, System.Threading.ThreadStart callback) => false;

	public bool AdjustSpan(ISourceFileEditorWithSnippets editor, ref TextSpan span, bool expand) => false;

	public Guid ExtensionId => Guid.Empty;

	public bool IsAvailable => true;

	public void Dispose()
	{
	}
}
