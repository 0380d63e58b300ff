using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace BraviVo.Desktop.Controls;

/// <summary>
/// Legal-text paragraphs as the dialogs show them: "• " openers hang, <c>**bold**</c> spans take
/// the strong ink. One pipeline, so the sync texts are never typeset twice.
/// </summary>
internal static class RichParagraph
{
    public static void Fill(Panel panel, FrameworkElement owner, IEnumerable<string> paragraphs)
    {
        foreach (var text in paragraphs)
        {
            var bullet = text.StartsWith("• ", StringComparison.Ordinal);
            var tb = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 22,
                FontSize = (double)owner.FindResource("Mo.BoyGovde"),
                Margin = new Thickness(bullet ? 18 : 0, 0, 0, 8)
            };
            tb.SetResourceReference(TextBlock.ForegroundProperty, "Mo.Metin2");
            if (bullet)
                tb.Inlines.Add(new Run("•\u00A0"));
            var parts = (bullet ? text[2..] : text).Split("**");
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
            panel.Children.Add(tb);
        }
    }
}
