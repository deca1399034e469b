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
		var filter = new SnippetViewFilter(mgr, newView, true);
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
