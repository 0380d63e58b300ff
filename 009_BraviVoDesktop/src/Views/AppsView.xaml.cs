using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BraviVo.Presentation.ViewModels;

namespace BraviVo.Desktop.Views;

public partial class AppsView : UserControl
{
    public AppsView()
    {
        InitializeComponent();
        // Part of the normal Applications page rather than a hidden prompt. Opening it for an
        // update brings the card into view and puts keyboard focus on the action that matters,
        // so the user is not left having to discover it below the fold.
        DataContextChanged += (_, _) => FocusNamedApp();
        Loaded += (_, _) => FocusNamedApp();
        PluginComponentCard.IsVisibleChanged += (_, e) =>
        {
            // Only react when the card appears, not when it is hidden.
            if (e.NewValue is not bool visible || !visible) return;
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new System.Action(() =>
            {
                // The card may have been hidden again before this deferred call runs.
                if (!PluginComponentCard.IsVisible) return;
                BringIntoSight(PluginComponentCard);
                // Focus the initial action when there is one, but every state needs a sensible
                // starting point: checking shows only Cancel, and an error shows only retry/close.
                System.Windows.Controls.Button button = Descendants(PluginComponentCard)
                    .OfType<System.Windows.Controls.Button>()
                    .FirstOrDefault(candidate => candidate.IsVisible && candidate.IsEnabled);
                button?.Focus();
            }));
        };
    }

    private void FocusNamedApp()
    {
        if (DataContext is not AppsPageViewModel viewModel || viewModel.FocusApp is null) return;
        // The containers may not exist until the layout pass completes.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new System.Action(FocusNamedAppCard));
    }

    private void BringIntoSight(FrameworkElement element)
    {
        // Positions are measured below, so layout must be current first.
        UpdateLayout();
        var viewer = Ancestor<ScrollViewer>(element);
        // There is no scroller, or it is not measured yet, so fall back to WPF's own
        // bring-into-view.
        if (viewer is null || viewer.ViewportHeight <= 0)
        {
            element.BringIntoView();
            return;
        }

        double top = element.TranslatePoint(new Point(0, 0), viewer).Y;
        double bottom = top + element.ActualHeight;
        // Already fully visible, so leave the scroll position untouched and avoid jumping.
        if (top >= 0 && bottom <= viewer.ViewportHeight) return;

        // A tall control cannot fit wholly - show its start rather than where the mouse was.
        double delta = top < 0 || element.ActualHeight > viewer.ViewportHeight ? top : bottom - viewer.ViewportHeight;
        // Clamp at zero because the offset cannot go above the top. For example, offset 30 with
        // top -50 gives 0.
        viewer.ScrollToVerticalOffset(System.Math.Max(0, viewer.VerticalOffset + delta));
    }

    private static T? Ancestor<T>(DependencyObject element) where T : DependencyObject
    {
        // The search starts at the parent, so the element itself is never returned.
        for (DependencyObject? current = VisualTreeHelper.GetParent(element); current is not null; current = VisualTreeHelper.GetParent(current))
            if (current is T found) return found;
        return null;
    }

    /// <summary>
    /// Breadth-first, so nearer elements come first and FirstOrDefault picks the outermost match.
    /// </summary>
    private static IEnumerable<DependencyObject> Descendants(DependencyObject root)
    {
        var queue = new Queue<DependencyObject>();
        queue.Enqueue(root);
        while (queue.Count > 0)
        {
            DependencyObject current = queue.Dequeue();
            yield return current;
            for (int index = 0; index < VisualTreeHelper.GetChildrenCount(current); index++)
                queue.Enqueue(VisualTreeHelper.GetChild(current, index));
        }
    }

    private void FocusNamedAppCard()
    {
        // The request may have been cleared or the DataContext swapped since this was queued.
        if (DataContext is not AppsPageViewModel viewModel || viewModel.FocusApp is not { } appId) return;

        // Cards are matched by the element name "Card" plus the bound id, so renaming the
        // template's Border breaks focusing.
        var card = Descendants(this).OfType<Border>().FirstOrDefault(candidate =>
            candidate.Name == "Card" && candidate.DataContext is IAppCard appCard && appCard.Id == appId);
        if (card is null) return;

        BringIntoSight(card);
        var buttons = Descendants(card).OfType<Button>().Where(candidate => candidate.IsVisible && candidate.IsEnabled).ToArray();
        // Prefer the card's main action and fall back to any usable button if "Primary" is hidden
        // or disabled.
        Button? button = buttons.FirstOrDefault(candidate => candidate.Name == "Primary")
            ?? buttons.FirstOrDefault();
        button?.Focus();

        // Clearing the request stops later DataContext changes or Loaded events from scrolling to
        // the card again.
        viewModel.FocusApp = null;
    }
}
