/*
 * Builds a two-column keyboard shortcut table at run time inside the XAML-declared Table grid. The
 * constructor adds one header row and then one row for each (Key, Action) pair, in the order
 * given. AddRow gives each row an auto-height row definition and a full-width Border that draws
 * the divider and the header background. It then adds two TextBlocks built by Cell. Because row
 * indexes come from the current row-definition count, rows must be added only through AddRow and
 * one after another.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace BraviVo.Desktop;

/// Yardım → Klavye kısayolları. İki sütunlu tablo (tuş, iş) + Kapat.
/// Diyalog, içeriğin görsel ve anlamsal tek sahibidir; tabloyu kendisi çizer.
public partial class ShortcutsDialog : Window
{
    public ShortcutsDialog(string title, IReadOnlyList<(string Key, string Action)> rows)
    {
        InitializeComponent();
        // Caps the window at the desktop work-area height, however many rows the list has.
        MaxHeight = SystemParameters.WorkArea.Height;
        Title = title;
        Heading.Text = title;

        // Only the header passes first: true, so its divider has no top line. With an empty rows
        // list the table is just this header row.
        AddRow("Tuş", "İş", header: true, first: true);
        foreach (var (key, action) in rows)
        {
            AddRow(key, action, header: false, first: false);
        }

        ThemeManager.Track(this);
        Loaded += (_, _) => OkButton.Focus();
    }

    private void AddRow(string key, string action, bool header, bool first)
    {
        // The new row's index is the count before the add: after the header the count is 1, so the
        // first shortcut lands in row 1.
        int row = Table.RowDefinitions.Count;
        Table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // Her satırın üstünde sakin bir ayraç (üst çizgi); başlık zemini ise
        // yüzey2 — tamamı mevcut kaynak anahtarlarıyla elde edilir.
        var divider = new Border
        {
            BorderThickness = new Thickness(0, first ? 0 : 1, 0, 0),
        };
        // Resource references keep these brushes dynamic, so they follow later changes to the
        // resource values.
        divider.SetResourceReference(Border.BorderBrushProperty, "Mo.Cizgi");
        if (header) divider.SetResourceReference(Border.BackgroundProperty, "Mo.Yuzey2");
        Grid.SetRow(divider, row);
        Grid.SetColumnSpan(divider, 2);
        Table.Children.Add(divider);

        // Only shortcut-key cells use the monospace font; the header cell above them keeps the
        // default font.
        Table.Children.Add(Cell(key, row, 0, header, mono: !header));
        Table.Children.Add(Cell(action, row, 1, header, mono: false));
    }

    private TextBlock Cell(string text, int row, int column, bool header, bool mono)
    {
        // FindResource reads the size once at creation, so unlike the colours it does not follow
        // later resource changes, and it throws if the key is missing.
        var key = header ? "Mo.BoyKucuk" : "Mo.BoyYardimci";
        var tb = new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(14, 9, 14, 9),
            FontSize = (double)FindResource(key),
            FontWeight = header ? FontWeights.Bold
                : column == 0 ? FontWeights.SemiBold : FontWeights.Normal,
        };
        // The foreground is chosen from three cases: one brush for header cells, one for key cells
        // in column 0 and one for action cells.
        tb.SetResourceReference(TextBlock.ForegroundProperty,
            header ? "Mo.Soluk" : column == 0 ? "Mo.Metin" : "Mo.Metin2");
        if (mono) tb.FontFamily = (System.Windows.Media.FontFamily)FindResource("Font.Mono");
        Grid.SetRow(tb, row);
        Grid.SetColumn(tb, column);
        return tb;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
