/*
 * Tracks one open text buffer and the objects built on it: a cache of views, a tokenizer, a parser
 * (CodeWindowSource) and a language extension. The constructor hooks the tracked buffer's
 * path-change and closing events. It also publishes the extension's tokens into the buffer's
 * service registry, and publishes them again whenever ExtensionChanged fires. CreateParser makes
 * sure a tokenizer exists first, and once both the parser and the tokenizer have been released,
 * the recreate callback is invoked. Reparse rebuilds the extension on path changes and holds
 * ordinary reparses of an inactive file until SetActive(true).
 */
using CppProjectEngine.Interfaces;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;
using System;
using System.Runtime.InteropServices;
using DravidorDevTools.Documents;
using DravidorDevTools.Editor.Coordinates;

class SourceFile : IDisposable, IOpenedSourceFile
{
	public readonly IVsTextLines TextLines;
	public readonly EditorCache Editors;
	private readonly CompletionHost host;
	private readonly TextBufferRegistry.TrackedBuffer buffer;
	private readonly ILanguageService language;
	private BackgroundTokenizer tokenizer;
	private CodeWindowSource parser;
	private LanguageService extension;
	private readonly RecreateCallback recreateCallback;
	public IFileChangeHandler[] handlers;
	private TrackingFlags state;
	DocumentPath path;
	/// <summary>
	/// Set when a reparse is requested while the file is inactive; SetActive(true) clears it and
	/// starts the parse.
	/// </summary>
	private bool reparsePending;

	public CodeWindowSource Parser => parser;

	/// <summary>
	/// Tracks the text lines of an opened file and the tokenizer, parser and language objects attached to it.
	/// </summary>
	public SourceFile(IVsTextLines lines, CompletionHost host, ILanguageService language, RecreateCallback recreateCallback)
	{
		TextLines = lines;
		Editors = new EditorCache(lines, host);
		this.host = host;
		// May be null when the lines are not tracked. In that case no buffer events are hooked and
		// Buffer returns null.
		buffer = host.Documents.FindBuffer(TextLines);
		this.language = language;
		this.recreateCallback = recreateCallback;
		Path = new DocumentPath(host.GetFilePath(lines));
		if (!Path.IsValid)
			language.DebugLogger.LogMessage("Created a source file object without a valid path. Possibly using unsupported WSL paths.", LogLevel.Normal);
		if (buffer == null)
			language.DebugLogger.LogMessage($"Created a source file object for {Path} without a valid editor.", LogLevel.Debug);
		// CreateSourceFileExtension may return null, which is why each use of extension is
		// null-checked.
		extension = language.CreateSourceFileExtension(this);
		if(extension != null)
			extension.FileEncodingManager = new FileEncodingManager(lines);
		// The editor's annotation tagger of the buffer reads the extension's line source from the buffer's registry.
		ExtensionChanged += (sender, e) => ServiceRegistry.FromTextLines(lines)?.Publish(extension?.Tokens);
		// The handler added above covers later replacements; this call publishes the first
		// extension's tokens, or null when there is no extension.
		ServiceRegistry.FromTextLines(lines)?.Publish(extension?.Tokens);
		if (buffer != null)
		{
			buffer.PathChanged += OnPathChanged;
			buffer.Closing += OnClosingView;
			// Links the buffer back to this object; Dispose clears the link.
			buffer.SourceFile = this;
		}
	}

	public TrackingFlags State
	{
		get => state;
		set => state = value;
	}

	private void OnClosingView(ITrackedBuffer sender, EventArgs e)
	{
		// A file flagged ReparseOnClose reparses with no reason, so if it is inactive at that
		// point the reparse is only marked pending.
		if((State & TrackingFlags.ReparseOnClose) != 0)
			Reparse(ReparseReason.None);
	}

	private void OnPathChanged(ITrackedBuffer sender, PathChangedEventArgs e)
	{
		Path = e.NewPath;
		// A path change always creates a new extension and goes on to parse, even when the file is
		// inactive.
		Reparse(ReparseReason.PathChanged);
	}

	public event EventHandler Changed;

	public event EventHandler ExtensionChanged;

	public void ResetExtension()
	{
		// The encoding manager is detached before the extension is released.
		if (extension != null)
			extension.FileEncodingManager = null;
		DisposeUtils.Release(ref extension);
	}

	public BackgroundTokenizer EnsureTokenizer()
	{
		// The tokenizer is created lazily and only once. OnTokenizerReleased clears the field, so
		// the next call builds a fresh tokenizer.
		BackgroundTokenizer result = tokenizer;
		if (result != null)
			return result;
		TokenLineScanner scanner = new TokenLineScanner(TextLines, language.GetTokenizer(), this, host);
		result = new BackgroundTokenizer(host, TextLines, scanner, OnTokenizerReleased, this, false);
		tokenizer = result;
		return result;
	}

	public CodeWindowSource CreateParser()
	{
		// The parser is built on the tokenizer, so a tokenizer is created first if there is none.
		if (tokenizer == null)
			EnsureTokenizer();
		var formattingRules = language.Commenter;
		CodeWindowSource source = new CodeWindowSource(host, TextLines, tokenizer, new CommentInfo() {BlockEnd=formattingRules.BlockEnd, BlockStart = formattingRules.BlockStart, LineStart = formattingRules.LineStart, UseLineComments = formattingRules.UseLineComments }, this);
		parser = source;
		// The parser is also stored in the buffer's property bag, keyed by its type.
		new PropertyStore(TextLines).SetValue(typeof(CodeWindowSource), source);
		source.Destroyed += OnParserDestroyed;
		return source;
	}

	void OnParserDestroyed(object sender, EventArgs e)
	{
		parser = null;
		// The callback runs only once both the parser and the tokenizer are gone, whichever of the
		// two goes last.
		if(tokenizer == null && recreateCallback != null)
			recreateCallback(this);
	}

	private void OnTokenizerReleased(BackgroundTokenizer t)
	{
		tokenizer = null;
		if (parser == null && recreateCallback != null)
			recreateCallback(this);
	}

	public void Dispose()
	{
		if (buffer != null)
		{
			buffer.SourceFile = null;
			buffer.PathChanged -= OnPathChanged;
			buffer.Closing -= OnClosingView;
		}
		// A parser that outlives the file must not call back into it when it is destroyed.
		if (parser != null)
			parser.Destroyed -= OnParserDestroyed;
		DisposeUtils.Release(ref tokenizer);
		DisposeUtils.Release(ref extension);
	}

	public LanguageService Extension => extension;
	public DocumentPath Path
	{
		get => path;
		private set => path = value;
	}

	public void ShowCompletionOrTip(CommandFilter.CommandContext args, CommandAction action = CommandAction.None)
	{
		var source = parser;
		var ext = extension;
		if (source == null || ext == null)
			return;

		int caretLine, pos;
		// Reads the caret line from column 0 up to the caret. Trailing NULs are trimmed before the
		// extension classifies the text.
		ErrorHandler.ThrowOnFailure(args.View.GetCaretPos(out caretLine, out pos));
		ErrorHandler.ThrowOnFailure(args.View.GetBuffer(out var lines));
		ErrorHandler.ThrowOnFailure(lines.GetLineText(caretLine, 0, caretLine, pos, out var lineText));
		if (lineText != null)
			lineText = lineText.TrimEnd('\0');

		var details = ext.GetCompletionDetails(new LineTextSource(host, lines), lineText);

		// The caller's action is combined with what the extension found, so passing
		// RetrieveParameterInformation forces a method tip even when the extension requested
		// nothing.
		details.Actions |= action;

		// The member list takes precedence: when both flags are set, only completion is shown.
		if((details.Actions & CommandAction.RetrieveCompletionList) != 0)
		{
			host.FilterAutoCompletion(args.View, args);
			source.Completion(args.View, TokenInfoHelper.ToTokenInfo(details), ParseReason.DisplayMemberList);
		}
		else if ((details.Actions & CommandAction.RetrieveParameterInformation) != 0)
		{
			host.FilterAutoCompletion(args.View, args);
			source.MethodTip(args.View, caretLine, pos, TokenInfoHelper.ToTokenInfo(details));
		}
	}

	public string[] GetSignatures(IVsTextLines textLines, int line, int col, int expressionType)
	{
		try
		{
			// Any exception from the reader or the extension results in null instead of
			// propagating.
			if (parser?.GetTextReader(null) != null)
				return extension?.GetTooltipInformation(parser?.GetTextReader(null), new SourceCoordinates(line, col), expressionType);
		}
		catch
		{
		}

		return null;
	}

	public void ForwardEdit(EditRequest edit)
	{
		parser?.ApplyEdit(edit);
	}

	public ITrackedBuffer Buffer => buffer;

	public SemanticModel SourceInfo => extension?.SemanticModel;

	public void Reparse(ReparseReason reason = ReparseReason.None)
	{
		// PathChanged or DropExtension replaces the extension. Changed fires first, then the old
		// extension is released, and a new one is created unless DropExtension is set.
		// ExtensionChanged then republishes the tokens, and parsing follows even when the file is
		// inactive. Other reasons on an inactive file without Force only mark the reparse pending.
		if ((reason & (ReparseReason.PathChanged | ReparseReason.DropExtension)) != 0)
		{
			Changed?.Invoke(this, EventArgs.Empty);
			ResetExtension();
			if ((reason & ReparseReason.DropExtension) == 0)
				extension = language.CreateSourceFileExtension(this);
			if (extension != null)
			{
				extension.FileEncodingManager = new FileEncodingManager(TextLines);
			}
			ExtensionChanged?.Invoke(this, EventArgs.Empty);
		}
		else if (!IsActive && (reason & ReparseReason.Force) == 0)
		{
			reparsePending = true;
			return;
		}

		parser?.BeginParse();
	}

	public bool IsActive { get; private set; }

	public IndentationSettings IndentSettings
	{
		get
		{
			var p = host.Preferences;
			return new IndentationSettings(p.IndentSize, p.InsertTabs);
		}
	}

	internal void SetActive(bool active)
	{
		// Only a change to active runs a pending reparse.
		if (active == IsActive)
			return;
		IsActive = active;
		if (active && reparsePending)
		{
			reparsePending = false;
			parser?.BeginParse();
		}
	}

	public string GetText()
	{
		return SpanConverter.GetRangeContents(TextLines, SourceRange.EntireDocument, false);
	}

	class FileEncodingManager : IFileEncodingManager
	{
		private IVsTextLines textLines;
		public FileEncodingManager(IVsTextLines lines)
		{
			textLines = lines;
		}

		public int CurrentCodePage
		{
			get
			{
				// The codepage sits in the low 16 bits of a uint user-data value. The getter masks
				// those bits out and returns 0 when the value is missing or is not a uint.
				if(textLines is IVsUserData udata)
				{
					var guid = new Guid("16417f39-a6b7-4c90-89fa-770d2c60440b");
					udata.GetData(ref guid, out object codepage);
					if(codepage is uint u32)
					{
						return (int)u32 & 0xFFFF;
					}
				}
				return 0;
			}
			set
			{
				if (textLines is IVsUserData udata)
				{
					var guid = new Guid("16417f39-a6b7-4c90-89fa-770d2c60440b");
					udata.GetData(ref guid, out object codepage);
					if (codepage is uint u32)
					{
						// The high 16 bits are kept and the new codepage goes into the low half,
						// so 0x00010000 with a value of 1252 gives 0x000104E4.
						u32 &= 0xFFFF0000u;
						u32 |= (uint)value;
						if (ErrorHandler.Succeeded(udata.SetData(ref guid, u32)))
							ErrorReporter.Report("Encoding updated. Save the file to apply the changes.");
					}
				}
			}
		}

		public void FixLineEndings()
		{
			ErrorHandler.ThrowOnFailure(textLines.GetLineCount(out int lineCount));
			int changed = 0;
			var replacement = "\n";
			// For each line, reads the text between the line's end and the next line's start,
			// which is its line break. A lone CR is replaced by LF, and other breaks are left
			// alone. The last line has no break, hence lineCount-1, and swapping one break for
			// another keeps the line count unchanged.
			for (int i = 0; i < lineCount-1; i++)
			{
				ErrorHandler.ThrowOnFailure(textLines.GetLengthOfLine(i, out int len));
				ErrorHandler.ThrowOnFailure(textLines.GetLineText(i, len, i+1, 0, out string str));
				if (str == "\r")
				{
					var arr = new TextSpan[1];
					// The native BSTR is freed in finally even if ReplaceLines throws.
					var replacementNative = Marshal.StringToBSTR(replacement);
					try
					{
						textLines.ReplaceLines(i, len, i + 1, 0, replacementNative, replacement.Length, arr);
					}
					finally
					{
						Marshal.FreeBSTR(replacementNative);
					}
					changed++;
				}
			}
			ErrorReporter.Report($"Fixed {changed} line endings.");
		}
	}

	public delegate void RecreateCallback(SourceFile file);
}
