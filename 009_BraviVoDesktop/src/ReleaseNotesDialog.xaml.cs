using System.Windows;
using BraviVo.Presentation;

namespace BraviVo.Desktop;

/// <summary>Shows the release notes passed to it.</summary>
public partial class ReleaseNotesDialog : Window
{
    public ReleaseNotesDialog(string title, string lead, ReleaseNotes notes)
    {
        InitializeComponent();

        Title = title;
        Heading.Text = title;
        Lead.Text = lead;
        Sections.ItemsSource = notes.Sections;

        // The window is capped to the work area and its content scrolls.
        MaxHeight = Math.Max(320, SystemParameters.WorkArea.Height - 40);

        ThemeManager.Track(this);

        Loaded += (_, _) => OkButton.Focus();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
