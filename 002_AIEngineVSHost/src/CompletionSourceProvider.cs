/*
 * Gives the modern editor one CompletionSource per text view of the CompletionHost.LanguageName
 * content type, serving as the completion source, item manager and commit manager at once.
 * GetOrCreate keeps that object in the view's property bag, so all three exports hand back the
 * same instance for a view. The object is built only when the view's buffer has an IVsTextLines
 * adapter and the CompletionHost service holds a CodeWindowSource for those lines; otherwise the
 * editor gets null.
 */
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Utilities;

/// <summary>
/// Hands the modern editor the completion of a C/C++ view: one CompletionSource a view, over the
/// source that the package's language service keeps for the view's buffer.
/// </summary>
[Export(typeof(IAsyncCompletionSourceProvider))]
[Export(typeof(IAsyncCompletionItemManagerProvider))]
[Export(typeof(IAsyncCompletionCommitManagerProvider))]
[ContentType(CompletionHost.LanguageName)]
[Name("VisualGDB completion source")]
class CompletionSourceProvider : IAsyncCompletionSourceProvider, IAsyncCompletionItemManagerProvider, IAsyncCompletionCommitManagerProvider
{
	/// <summary>
	/// MEF fills both imports after the part is constructed, so they can be used in GetOrCreate but
	/// not in a constructor.
	/// </summary>
	[Import]
	IVsEditorAdaptersFactoryService adapters = null;

	[Import]
	SVsServiceProvider services = null;

	CompletionSource GetOrCreate(ITextView view)
	{
		// The cached object is checked first, so the service and adapter lookups run only until a
		// source has been stored for the view.
		if (view.Properties.TryGetProperty(typeof(CompletionSource), out CompletionSource source))
			return source;
		// With `as`, a missing or differently typed service gives null, and the `host?.` below
		// turns that into the early null return rather than a crash.
		var host = services.GetService(typeof(CompletionHost)) as CompletionHost;
		// Nothing is stored when this fails, so every later call for the same view tries the
		// lookups again.
		if (!(adapters.GetBufferAdapter(view.TextBuffer) is IVsTextLines lines) || !(host?.GetSource(lines) is CodeWindowSource owner))
			return null;
		source = new CompletionSource(owner, view.TextBuffer, adapters);
		view.Properties[typeof(CompletionSource)] = source;
		return source;
	}

	/// <summary>
	/// The three interface methods share GetOrCreate, so a view gets one CompletionSource for all
	/// three roles.
	/// </summary>
	IAsyncCompletionSource IAsyncCompletionSourceProvider.GetOrCreate(ITextView textView) => GetOrCreate(textView);

	IAsyncCompletionItemManager IAsyncCompletionItemManagerProvider.GetOrCreate(ITextView textView) => GetOrCreate(textView);

	IAsyncCompletionCommitManager IAsyncCompletionCommitManagerProvider.GetOrCreate(ITextView textView) => GetOrCreate(textView);
}
