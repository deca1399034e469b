using System;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;
using Dravidor.Core.Tools;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Utilities;

/// <summary>
/// The editor's host of the elements that the source bar shows over a text view.
/// </summary>
public partial class CompletionHost
{
	const string SourceBarLayerName = "VisualGDBSourceBar";

	[Export(typeof(AdornmentLayerDefinition)), Name(SourceBarLayerName), Order(After = PredefinedAdornmentLayers.Text)]
	static AdornmentLayerDefinition SourceBarLayer;

	/// <summary>The host of the view's WPF elements, or null when the editor has no WPF view for it.</summary>
	public static TextViewHost GetTextViewHost(IVsTextView view)
	{
		var adapters = (Microsoft.VisualStudio.Shell.Package.GetGlobalService(typeof(SComponentModel)) as IComponentModel)?.GetService<IVsEditorAdaptersFactoryService>();
		var wpfView = adapters?.GetWpfTextView(view);
		return wpfView == null ? null : new TextViewHost(wpfView);
	}

	public class TextViewHost
	{
		readonly IWpfTextView m_View;

		public TextViewHost(IWpfTextView view)
		{
			m_View = view;
		}

		/// <summary>Shows the element over the view (behind the text with toBack) until the result is disposed.</summary>
		public IDisposable AttachElement(FrameworkElement element, bool toBack)
		{
			var layer = m_View.GetAdornmentLayer(SourceBarLayerName);
			if (toBack)
				Panel.SetZIndex(element, -1);
			layer.AddAdornment(AdornmentPositioningBehavior.OwnerControlled, null, element, element, null);
			return new DisposableAction(() => layer.RemoveAdornment(element));
		}
	}
}
