/*
 * Two MEF-exported providers each attach a 16-pixel margin to document views with the text content
 * type. One sits in the top margin container and the other beside the vertical scroll bar, ordered
 * before it. Each provider creates a new margin per view and stores it in the view's property bag,
 * keyed by the provider's own type, where code holding the view can look it up. The margin itself
 * is an empty content control whose theming is applied once.
 */
using System.Windows;
using System.ComponentModel.Composition;
using System.Windows.Controls;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.Text.Editor;

[Export(typeof(IWpfTextViewMarginProvider))]
[Name("VisualGDB Changeset Bar Margin")]
[MarginContainer(PredefinedMarginNames.Top)]
[ContentType("text")]
[TextViewRole(PredefinedTextViewRoles.Document)]
public class ChangesetBarMarginProvider : IWpfTextViewMarginProvider
{
	public IWpfTextViewMargin CreateMargin(IWpfTextViewHost a_Host, IWpfTextViewMargin a_Parent)
	{
		ChangesetMargin margin = new ChangesetMargin();
		// AddProperty rejects a key that is already present, so only one margin per provider can
		// be stored on a view.
		a_Host.TextView.Properties.AddProperty(typeof(ChangesetBarMarginProvider), margin);
		return (margin);
	}
}

[Export(typeof(IWpfTextViewMarginProvider))]
[Name("VisualGDB Changeset Line Status Margin")]
[MarginContainer(PredefinedMarginNames.VerticalScrollBarContainer)]
[Order(Before = PredefinedMarginNames.VerticalScrollBar)]
[ContentType("text")]
[TextViewRole(PredefinedTextViewRoles.Document)]
public class ChangesetLineStatusMarginProvider : IWpfTextViewMarginProvider
{
	public IWpfTextViewMargin CreateMargin(IWpfTextViewHost a_Host, IWpfTextViewMargin a_Parent)
	{
		ChangesetMargin margin = new ChangesetMargin();
		a_Host.TextView.Properties.AddProperty(typeof(ChangesetLineStatusMarginProvider), margin);
		return (margin);
	}
}

internal class ChangesetMargin : ContentControl, IWpfTextViewMargin
{
	public double MarginSize => 16;
	public bool Enabled => true;

	#region IWpfTextViewMargin Members

	public FrameworkElement VisualElement => this;

	public void Dispose()
	{
	}

	public ITextViewMargin GetTextViewMargin(string marginName)
	{
		// No nested margins exist, so every name lookup returns null.
		return null;
	}

	#endregion

	private bool m_Initialized;

	public void ApplyTheme()
	{
		// The flag keeps theming and installation to the first call on each margin.
		if (m_Initialized)
			return;
		m_Initialized = true;
		PopupServices.GetInstance().ThemingEngine.ThemeControl(this);
		PopupServices.GetInstance().Install(this);
	}
}
