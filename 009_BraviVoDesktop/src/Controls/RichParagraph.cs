using System.Windows;
using System.Windows.Controls;

namespace BraviVo.Desktop.Controls;

/// <summary>
/// Legal-text paragraphs typeset by <see cref="TermsDialog.Paragraph"/>, the one pipeline, so the
/// sync texts are never typeset twice.
/// </summary>
internal static class RichParagraph
{
    public static void Fill(Panel panel, FrameworkElement owner, IEnumerable<string> paragraphs)
    {
        foreach (var text in paragraphs)
            panel.Children.Add(TermsDialog.Paragraph(owner, text));
    }
}
