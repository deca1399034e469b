using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;

public partial class CompletionHost
{
	/// <summary>The path of the document that a text buffer holds (its moniker), or null.</summary>
	public static string GetDocumentPath(IVsTextLines lines)
	{
		if (!(lines is IVsUserData data))
			return null;
		Guid moniker = VSConstants.VsTextBufferUserDataGuid.VsBufferMoniker_guid;
		return data.GetData(ref moniker, out object path) == VSConstants.S_OK ? path as string : null;
	}
}
