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
	/// Fires when a view is created and reports it to the host; does nothing until SetHost has
	/// been called.
	/// </summary>
	public void TextViewCreated(IWpfTextView textView)
	{
		_Host?.OnTextViewCreated(textView);
	}

	public void SetHost(ClangLanguageProvider host)
	{
		_Host = host;
	}
}
