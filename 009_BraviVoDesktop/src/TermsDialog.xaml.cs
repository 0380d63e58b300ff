/*
 * Builds a terms window from the `TermsTexts` sections for either the apps or the default variant,
 * and runs in one of two modes. In acceptance mode, `Accepted` becomes true only when the checkbox
 * is ticked and Accept is clicked; the caption close button is hidden. In read-only mode, only a
 * close button shows. `Paragraph` turns each text line into a wrapped `TextBlock` with an optional
 * list marker and bold spans. The window is then sized to fit the screen's work area and
 * registered with `ThemeManager` for its title bar.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using BraviVo.Presentation;

namespace BraviVo.Desktop;

public partial class TermsDialog : Window
{
    /// <summary>
    /// Set once in the constructor; `AcceptBox_Changed` and `Accept_Click` both check it, so
    /// `Accepted` can only become true in acceptance mode.
    /// </summary>
    private readonly bool _acceptance;
    public bool Accepted { get; private set; }

    public TermsDialog(bool acceptance, bool apps = false)
    {
        InitializeComponent();
        _acceptance = acceptance;

        Title = "SelsaNo kullanım koşulları";
        Heading.Text = "SelsaNo kullanım koşulları";
        VersionLine.Text = TermsTexts.VersionLineFor(apps);

        foreach (var section in TermsTexts.SectionsFor(apps))
        {
            var heading = new TextBlock { Text = section.Heading, Margin = new Thickness(0, 18, 0, 6) };
            heading.SetResourceReference(StyleProperty, "Text.H3");
            AutomationProperties.SetHeadingLevel(heading, AutomationHeadingLevel.Level2);
            Articles.Children.Add(heading);
            foreach (var paragraph in section.Paragraphs)
                Articles.Children.Add(Paragraph(this, paragraph));
        }

        if (acceptance)
        {
            AcceptBox.Content = "SelsaNo kullanım koşullarını okudum, kabul ediyorum.";
            AutomationProperties.SetName(AcceptBox, "SelsaNo kullanım koşullarını okudum, kabul ediyorum.");
            ExitButton.Content = "Çık";
            AcceptButton.Content = "Kabul et";
            CloseX.Visibility = Visibility.Collapsed;              // forced choice — no easy escape
        }
        else
        {
            AcceptBox.Visibility = Visibility.Collapsed;
            ExitButton.Visibility = Visibility.Collapsed;
            AcceptButton.Visibility = Visibility.Collapsed;
            OkButton.Content = "Kapat";
            OkButton.Visibility = Visibility.Visible;
        }
        var area = SystemParameters.WorkArea;                      // DIPs, not pixels
        // Clamped to the work area less a 32 DIP margin, but never below `MinWidth`. Example: work
        // area 1000, `Width` 1100 gives min(1100, max(`MinWidth`, 968)) = 968 when `MinWidth` ≤
        // 968.
        Width = Math.Min(Width, Math.Max(MinWidth, area.Width - 32));
        Height = Math.Min(Height, Math.Max(360, area.Height - 32));
        MaxHeight = Math.Max(360, area.Height - 16);               // so the window itself can never land under the taskbar
        ThemeManager.Track(this);
        // Focus waits for `Loaded` so the target control is in the visual tree and can take
        // keyboard focus.
        Loaded += (_, _) => (_acceptance ? AcceptBox : (UIElement)OkButton).Focus();
    }

    /// <summary>One document paragraph. "• " and "N. " openers are set apart with a hanging indent;
    /// everything else is a plain paragraph.
    /// <c>**bold**</c> spans switch to the strong ink so the lead-ins stay quiet.</summary>
    internal static TextBlock Paragraph(FrameworkElement owner, string text)
    {
        var marker = "";
        var body = text;
        // Only the numbered branch uses this index; a bullet line never reaches it.
        var dot = text.IndexOf(". ", StringComparison.Ordinal);
        if (text.StartsWith("• ", StringComparison.Ordinal))
        {
            body = text[2..];
            marker = "•";
        }
        else if (dot is > 0 and < 3 && (text[..dot] is var n && n.All(char.IsAsciiDigit)))
        {
            // Example: "12. Text" has its dot at 2, so the marker is "12." and the body is "Text".
            // Because the dot must sit at 1 or 2, "123. x" stays a plain paragraph.
            marker = text[..(dot + 1)];
            body = text[(dot + 2)..];
        }

        var tb = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 22,
            FontSize = (double)owner.FindResource("Mo.BoyGovde"),
            Margin = new Thickness(marker.Length > 0 ? 18 : 0, 0, 0, 8)
        };
        tb.SetResourceReference(TextBlock.ForegroundProperty, "Mo.Metin2");

        // A non-breaking space keeps the marker on the same line as the first word.
        if (marker.Length > 0)
            tb.Inlines.Add(new Run(marker + "\u00A0"));

        // Odd indices lie between a pair of "**". For example, "a **b** c" splits into ["a ", "b",
        // " c"] and only "b" is bold. Empty pieces, as from a leading "**", are skipped.
        var parts = body.Split("**");
        for (var i = 0; i < parts.Length; i++)
        {
            if (parts[i].Length == 0)
                continue;
            var run = new Run(parts[i]);
            if (i % 2 == 1)
            {
                run.FontWeight = FontWeights.Bold;
                run.SetResourceReference(TextElement.ForegroundProperty, "Mo.Metin");
            }
            tb.Inlines.Add(run);
        }

        return tb;
    }

    /// <summary>Check toggle — clearing it walks the acceptance back.</summary>
    private void AcceptBox_Changed(object sender, RoutedEventArgs e)
        => AcceptButton.IsEnabled = _acceptance && AcceptBox.IsChecked == true;

    private void Accept_Click(object sender, RoutedEventArgs e)
    {
        // The checkbox rule is checked again here, so a click while unticked, or outside
        // acceptance mode, does nothing.
        if (!_acceptance || AcceptBox.IsChecked != true)
            return;
        Accepted = true;
        Close();
    }

    /// <summary>Leaves without acceptance; <see cref="Accepted"/> stays false.</summary>
    private void Exit_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Like Exit, this closes without setting `Accepted`.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
