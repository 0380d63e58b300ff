/*
 * Fills the Articles panel with the sync notice. When SyncLegalTexts.HasPlaceholders is set, a
 * bold draft warning goes in first. Then each section of SyncLegalTexts.Notice adds its optional
 * heading and its paragraphs through RichParagraph.Fill, in list order. The window is then fitted
 * to the work area and registered with ThemeManager.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using BraviVo.Desktop.Controls;
using BraviVo.Presentation;

namespace BraviVo.Desktop;

/// Eşitleme aydınlatma metni. Bölümler SyncLegalTexts'ten okunur.
public partial class SyncNoticeDialog : Window
{
    public SyncNoticeDialog()
    {
        InitializeComponent();
        Title = "Eşitleme · aydınlatma metni";
        Heading.Text = "Eşitleme · aydınlatma metni";
        OkButton.Content = "Kapat";
        AutomationProperties.SetName(TextScroll, "Eşitleme aydınlatma metni");

        // The warning is added before the loop, so it always sits above every section.
        if (SyncLegalTexts.HasPlaceholders)
        {
            var draft = new TextBlock
            {
                Text = "TASLAK · Köşeli parantezli yerler hukukçu tarafından doldurulmadan bu bölüm yayımlanmaz.",
                TextWrapping = TextWrapping.Wrap,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 10),
            };
            draft.SetResourceReference(TextBlock.ForegroundProperty, "Mo.Uyari");
            Articles.Children.Add(draft);
        }

        foreach (var section in SyncLegalTexts.Notice)
        {
            // A section with an empty heading adds no heading block; its paragraphs follow the
            // previous section directly.
            if (section.Heading.Length > 0)
            {
                var heading = new TextBlock
                {
                    Text = section.Heading,
                    Margin = new Thickness(0, 14, 0, 6),
                    TextWrapping = TextWrapping.Wrap,
                };
                heading.SetResourceReference(FrameworkElement.StyleProperty, "Text.H3");
                // Marks the heading as level 2 for UI Automation, so screen readers can jump
                // between sections.
                AutomationProperties.SetHeadingLevel(heading,
                    AutomationHeadingLevel.Level2);
                Articles.Children.Add(heading);
            }
            RichParagraph.Fill(Articles, this, section.Paragraphs);
        }

        // Pencere çalışma alanına sığsın, paragraflar ScrollViewer'da
        // akmaya devam etsin.
        var work = SystemParameters.WorkArea;
        // For example, with a designed width of 720, MinWidth 480 and a 600-wide work area, the
        // width is min(720, max(480, 568)) = 568. Height uses a fixed floor of 320.
        Width = Math.Min(Width, Math.Max(MinWidth, work.Width - 32));
        Height = Math.Min(Height, Math.Max(320, work.Height - 32));

        ThemeManager.Track(this);
        // Focus starts on the text area rather than the Close button.
        Loaded += (_, _) => TextScroll.Focus();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
