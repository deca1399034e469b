using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;

[Export(typeof(IWpfTextViewCreationListener))]
[Export(typeof(TextViewListener))]
[ContentType("text")]
[TextViewRole("DOCUMENT")]
public class TextViewListener : IWpfTextViewCreationListener
{
	ClangLanguageProvider _Host;

	/// <summary>
	/// Fires when a view is created, yet reports it to the host as closed; does nothing until
	/// SetHost has been called.
	/// </summary>
	public void TextViewCreated(IWpfTextView textView)
	{
		_Host?.OnTextViewClosed(textView);
	}

	public void SetHost(ClangLanguageProvider host)
	{
		_Host = host;
	}
}
