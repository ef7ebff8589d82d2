/*
 * Shows the licence text as a stack of text blocks built from Eula.Paragraphs, either read-only
 * with a single Close button or with an agree checkbox that gates Accept. Accepted is set to true
 * only in OnAccept, so callers read it after the window has closed. The test helpers drive the
 * checkbox and buttons through UI automation peers and summarize what is visible.
 */
using System.Linq;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using ViewIt3D.App.Services;
using ViewIt3D.Core.Licensing;
using ViewIt3D.Core.Services;
using ViewIt3D.Core.Localization;

namespace ViewIt3D.App.Views;

// Ohne confirm nur zum Lesen, mit Haken und Knöpfen zum Annehmen.
public partial class EulaWindow
{
	public bool Accepted { get; private set; }

	public EulaWindow(bool confirm, AppTheme? theme = null)
	{
		InitializeComponent();
		Loaded += (_, _) => ThemeService.Apply(theme ?? ThemeService.Current, this);
		// The first paragraph is always treated as a heading but gets no top margin; later
		// headings get a top margin of 10.
		var bold = true;
		foreach (var text in Eula.Paragraphs)
		{
			var heading = bold || Eula.IsHeading(text);
			// Paragraphs that start with an en dash are indented by 12.
			TextPanel.Children.Add(new System.Windows.Controls.TextBlock
			{
				Text = text,
				TextWrapping = TextWrapping.Wrap,
				FontWeight = heading ? FontWeights.SemiBold : FontWeights.Normal,
				Margin = new Thickness(
					text.StartsWith('–') ? 12 : 0, heading && !bold ? 10 : 0, 0, 8),
			});
			bold = false;
		}
		// The German note is hidden only when the current language is "de".
		GermanNote.Visibility = L.Current == "de" ? Visibility.Collapsed : Visibility.Visible;

		if (!confirm)
		{
			Intro.Visibility = AgreeBox.Visibility = AcceptButton.Visibility =
				DeclineButton.Visibility = Visibility.Collapsed;
			CloseButton.Visibility = Visibility.Visible;
			// In read-only mode, both Enter and Escape close the window.
			CloseButton.IsCancel = CloseButton.IsDefault = true;
			ShowInTaskbar = false;
		}
	}

	private void OnAgreeChanged(object sender, RoutedEventArgs e) =>
		AcceptButton.IsEnabled = AgreeBox.IsChecked == true;

	private void OnAccept(object sender, RoutedEventArgs e)
	{
		// Checks the box again, so Accept never succeeds while the box is unchecked.
		if (AgreeBox.IsChecked != true) return;
		Accepted = true;
		Close();
	}

	private void OnClose(object sender, RoutedEventArgs e) => Close();

	internal string DescribeForTest()
	{
		var paragraphs = TextPanel.Children.OfType<System.Windows.Controls.TextBlock>().ToList();
		var buttons = string.Join(", ", new[] { AcceptButton, DeclineButton, CloseButton }
			.Where(b => b.Visibility == Visibility.Visible)
			.Select(b => $"{b.Content}{(b.IsEnabled ? "" : " (gesperrt)")}"));
		var agree = AgreeBox.Visibility == Visibility.Visible
			? AgreeBox.IsChecked == true ? "gesetzt" : "leer"
			: "fehlt";
		var note = GermanNote.Visibility == Visibility.Visible ? "zu sehen" : "aus";
		return $"Absätze {paragraphs.Count}, Überschriften {paragraphs.Count(b => b.FontWeight == FontWeights.SemiBold)}, "
			+ $"Haken {agree}, "
			+ $"Hinweis deutsch {note}, Knöpfe: {buttons}";
	}

	internal bool AcceptEnabledForTest => AcceptButton.IsEnabled;

	internal void ToggleAgreeForTest() =>
		((IToggleProvider)UIElementAutomationPeer.CreatePeerForElement(AgreeBox)
			.GetPattern(PatternInterface.Toggle)).Toggle();

	internal void InvokeForTest(string which)
	{
		// Any name other than "accept" or "decline" invokes Close.
		var button = which switch
		{
			"accept" => AcceptButton,
			"decline" => DeclineButton,
			_ => CloseButton,
		};
		((IInvokeProvider)UIElementAutomationPeer.CreatePeerForElement(button)
			.GetPattern(PatternInterface.Invoke)).Invoke();
	}
}
