using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;

/// <summary>
/// The language service's part that joins each buffer to its source file: the colourizer, the
/// source and the view filters come from the SourceFile of the buffer.
/// </summary>
public partial class CompletionHost
{
	readonly Dictionary<IVsTextLines, SourceFile> sourceFiles = new Dictionary<IVsTextLines, SourceFile>();

	readonly Dictionary<IVsTextView, CommandFilter> commandFilters = new Dictionary<IVsTextView, CommandFilter>();

	internal SourceFile GetSourceFile(IVsTextLines buffer)
	{
		if (!sourceFiles.TryGetValue(buffer, out var file))
		{
			Documents.Track(buffer, GetFilePath(buffer));
			sourceFiles[buffer] = file = new SourceFile(buffer, this, Language, f => sourceFiles.Remove(f.TextLines));
		}
		return file;
	}

	public override Colorizer GetColorizer(IVsTextLines buffer) => GetSourceFile(buffer).EnsureTokenizer();

	public override Source CreateSource(IVsTextLines buffer) => GetSourceFile(buffer).CreateParser();

	/// <summary>Each view gets the snippet filter and, in front of it, the completion command filter of its source file.</summary>
	public override ViewFilter CreateViewFilter(CodeWindowManager mgr, IVsTextView newView)
	{
		var filter = new SnippetViewFilter(mgr, newView, Language.SupportAutoBracesAroundSelection);
		var source = (CodeWindowSource)mgr.Source;
		var commandFilter = new CommandFilter(this, newView);
		commandFilter.SetContext(null, source.File, source.GetTextLines(), null, null);
		commandFilters[newView] = commandFilter;
		return filter;
	}

	public override void OnCloseSource(Source source)
	{
		foreach (var pair in commandFilters.ToList())
			if (ErrorHandler.Succeeded(pair.Key.GetBuffer(out var lines)) && lines == source.GetTextLines())
			{
				pair.Value.Dispose();
				commandFilters.Remove(pair.Key);
			}
		base.OnCloseSource(source);
	}

	/// <summary>Closes a completion list or tip still shown in the view before the next one is requested.</summary>
	internal void FilterAutoCompletion(IVsTextView view, CommandFilter.CommandContext context)
	{
		context.Handler?.Parser?.DismissCompletor();
	}
}

public partial class CompletionHost
{
	/// <summary>
	/// A view gained or lost the focus, or closed: the focused view's buffer becomes the active document, and its source
	/// file runs the parse it deferred while inactive.
	/// </summary>
	internal void OnViewEvent(SnippetViewFilter filter, DravidorDevTools.Editor.Coordinates.ViewEventKind kind)
	{
		bool focused = kind == DravidorDevTools.Editor.Coordinates.ViewEventKind.FocusGained;
		if (focused)
			Documents.ActiveDocument = Documents.FindBuffer(filter.EditorSource.GetTextLines());
		filter.EditorSource.File.SetActive(focused);
	}

	/// <summary>Whether Escape is taken by the language service's own popups; it shows none beside the framework's.</summary>
	internal bool HandlesEscape(CodeWindowSource source) => false;

	/// <summary>The single-file project that builds the file, if one does.</summary>
	internal object FindSingleFileProject(string path) => null;

	/// <summary>The command id bound to the function list by the options; 0 when none.</summary>
	internal int FunctionListCommandId;

	/// <summary>The snippet expansions the language extension may use.</summary>
	internal Dravidor.LanguageServices.Interfaces.ExpansionContext Expansions;

	/// <summary>The word-extent provider of the view, when the editor replaces the framework's completion; null keeps the framework's list.</summary>
	internal object GetWordExtentProvider(IVsTextView view) => null;

	/// <summary>Whether the function list was opened by its own command.</summary>
	internal bool FunctionListOpenedByCommand;
}
