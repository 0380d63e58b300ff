using System.Windows;
using System.Windows.Media;
using BraviVo.Presentation;

namespace BraviVo.Desktop;

/// <summary>
/// The window that shows a plan and takes the user's judgment on it.
///
/// It closes with a positive answer only once every acknowledgement has been
/// checked; closing it any other way is a refusal.
/// </summary>
public partial class PlanReviewDialog : Window
{
    private readonly PlanReview _review;

    public PlanReviewDialog(PlanReview review)
    {
        InitializeComponent();
        _review = review;
        DataContext = review;
        Title = review.Title;
        // Keeps the window 24 pixels short of the work area; a smaller MaxHeight from the markup
        // still wins.
        MaxHeight = Math.Min(MaxHeight, SystemParameters.WorkArea.Height - 24);

        ThemeManager.Track(this);

        Loaded += (_, _) => CancelButton.Focus();
    }

    // The confirm button is enabled only while every acknowledgement is checked.
    internal void Acknowledgement_Changed(object sender, RoutedEventArgs e)
    {
        // Compares the checked count with the acknowledgement count, so with no acknowledgements
        // at all the button is enabled as soon as this runs.
        ConfirmButton.IsEnabled = CheckBoxes().Count(c => c.IsChecked == true) == _review.Acknowledgements.Count;
    }

    // The checkboxes live in the ItemsControl's generated tree rather than as
    // named children of the window, so they are found by walking that tree.
    internal IReadOnlyList<System.Windows.Controls.CheckBox> CheckBoxes()
    {
        var found = new List<System.Windows.Controls.CheckBox>();

        void Walk(DependencyObject node)
        {
            // Recurses through every descendant, not just direct children, because each CheckBox
            // sits inside its item's generated container.
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
            {
                var child = VisualTreeHelper.GetChild(node, i);

                if (child is System.Windows.Controls.CheckBox check) found.Add(check);

                Walk(child);
            }
        }

        // Before the items are generated the walk finds nothing, so the count stays at zero.
        Walk(Acknowledgements);

        return found;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        // Checked again here rather than trusting the button's enabled state.
        if (CheckBoxes().Count(c => c.IsChecked == true) != _review.Acknowledgements.Count) return;

        DialogResult = true;
    }
}
