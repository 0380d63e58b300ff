/*
 * Keeps the invoice template editor sized to the ScrollViewer that hosts it, and turns view-model
 * changes into focus moves, scrolling and printing. Handlers on the nearest ancestor ScrollViewer
 * and on the InvoiceTemplatesPageViewModel are always removed before they are added again, so
 * repeated Loaded or DataContextChanged events never subscribe twice. Fit runs on load, on every
 * layout pass and when the viewer resizes. Escape and scrim clicks close overlays only by clearing
 * view-model flags, and focus then follows those flags through Page_PropertyChanged.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BraviVo.Desktop.Controls;
using BraviVo.Presentation.Mvvm;
using BraviVo.Presentation.ViewModels;

namespace BraviVo.Desktop.Views;

public partial class InvoiceTemplatesView : UserControl
{
    private ScrollViewer? _scroll;
    private InvoiceTemplatesPageViewModel? _page;

    public InvoiceTemplatesView()
    {
        InitializeComponent();
        Loaded += (_, _) => { Detach(); Attach(); Fit(); };
        LayoutUpdated += (_, _) => Fit();
        Unloaded += (_, _) => Detach();
        DataContextChanged += (_, _) => { Detach(); Attach(); };
    }

    private void Attach()
    {
        // The viewer is looked up once and kept; Detach unsubscribes from it but keeps the
        // reference, so a later Attach subscribes to the same viewer again.
        _scroll ??= Ancestor<ScrollViewer>(this);
        if (_scroll is not null)
        {
            _scroll.SizeChanged += Scroll_SizeChanged;
            _scroll.ScrollChanged += Scroll_ScrollChanged;
        }
        _page = DataContext as InvoiceTemplatesPageViewModel;
        if (_page is not null)
        {
            _page.PropertyChanged += Page_PropertyChanged;
            _page.PrintRequested += Page_PrintRequested;
        }
    }

    private void Detach()
    {
        if (_scroll is not null)
        {
            _scroll.SizeChanged -= Scroll_SizeChanged;
            _scroll.ScrollChanged -= Scroll_ScrollChanged;
        }
        if (_page is not null)
        {
            _page.PropertyChanged -= Page_PropertyChanged;
            _page.PrintRequested -= Page_PrintRequested;
        }
        // Clearing the page makes the key, scrim and property handlers do nothing until a matching
        // DataContext is attached again.
        _page = null;
    }

    private void Scroll_SizeChanged(object sender, SizeChangedEventArgs e) => Fit();

    /// <summary>
    /// Offsets up to half a pixel still count as the top, so rounding in layout does not mark the
    /// preview as scrolled.
    /// </summary>
    private void Scroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
        => Preview.SetScrolled(_scroll is not null && _scroll.VerticalOffset > 0.5);

    // The editor fills the viewport below its own top edge, but never gets
    // shorter than the preview with its bars needs; the left column takes a
    // share of the editor's width within fixed bounds.
    private void Fit()
    {
        if (_scroll is null || !IsLoaded)
        {
            return;
        }
        var content = _scroll.Content as UIElement;
        double top;
        try
        {
            // TranslatePoint throws when the two elements share no visual ancestor, for example
            // while the tree is being rebuilt; Fit then leaves the sizes alone.
            top = content is null ? 0 : Editor.TranslatePoint(new Point(0, 0), content).Y;
        }
        catch (InvalidOperationException)
        {
            return;
        }
        // With tabs 40, tools 42 and a bar of 50 with top margin 8, previewIdeal is 330 and
        // twoColumnTools is 0, so the floor is 360. A viewport of 800 with top 100 gives 668,
        // which wins.
        var previewIdeal = PreviewTabs.ActualHeight + PreviewTools.ActualHeight
            + 190
            + BottomBar.ActualHeight + BottomBar.Margin.Top;
        var twoColumnTools = Math.Max(0, PreviewTools.ActualHeight - 42);
        var ideal = Math.Max(
            Math.Max(360 + twoColumnTools, previewIdeal),
            _scroll.ViewportHeight - top - 32);
        // The one-pixel tolerance keeps LayoutUpdated, which calls Fit again, from setting Height
        // on every pass.
        if (Math.Abs(Editor.Height - ideal) > 1)
        {
            Editor.Height = ideal;
        }
        // An editor 700 wide gives 294; 1000 gives 420, clamped to 350; 500 gives 210, raised to
        // 280. A width of zero means not yet measured, so the column is left unchanged.
        var wantedWidth = Math.Clamp(Editor.ActualWidth * 0.42, 280, 350);
        if (Editor.ActualWidth > 0 && Math.Abs(LeftColumn.Width.Value - wantedWidth) > 1)
        {
            LeftColumn.Width = new GridLength(wantedWidth);
        }
    }

    private void Page_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (_page is null)
        {
            return;
        }
        if (e.PropertyName == nameof(InvoiceTemplatesPageViewModel.IsDrawerOpen))
        {
            Focus(_page.IsDrawerOpen ? DrawerClose : Badge);
            return;
        }
        if (e.PropertyName == nameof(InvoiceTemplatesPageViewModel.ShowAdvanced) && _page.ShowAdvanced)
        {
            // Opening Advanced appends the block at the form's bottom, so the
            // block is brought into view once it has been laid out.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded,
                () => AdvancedPanel.BringIntoView());
            return;
        }
        if (e.PropertyName == nameof(InvoiceTemplatesPageViewModel.IsSaveDialogOpen))
        {
            // The OK button takes focus when the dialog opens, and the save button gets it back
            // when it closes.
            Focus(_page.IsSaveDialogOpen ? SaveDialogOk : SaveButton);
        }
    }

    private void Page_PrintRequested(object? sender, System.EventArgs e) => Preview.Print();

    /// <summary>
    /// Focus is deferred to Input priority so that elements shown by the same change have become
    /// visible; a target that is still hidden is skipped.
    /// </summary>
    private void Focus(UIElement? target)
        => Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input,
            () => { if (target is not null && target.IsVisible) { target.Focus(); } });

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape closes whichever overlay is open, the save dialog first.
        if (e.Key != Key.Escape || _page is null)
        {
            return;
        }
        // Each press closes at most one overlay; when none is open the key is left unhandled.
        if (_page.IsSaveDialogOpen)
        {
            _page.IsSaveDialogOpen = false;
            e.Handled = true;
            return;
        }
        if (_page.IsDrawerOpen)
        {
            _page.IsDrawerOpen = false;
            e.Handled = true;
        }
    }

    private void Scrim_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (_page is null)
        {
            return;
        }
        _page.IsSaveDialogOpen = false;
        _page.IsDrawerOpen = false;
    }

    // The IBAN of a bank row is formatted once its field loses focus.
    private void Iban_LostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: BankRowViewModel row })
        {
            row.FormatIban();
        }
    }

    private static T? Ancestor<T>(DependencyObject start) where T : DependencyObject
    {
        // The search starts at the parent, so start itself is never returned; null means no
        // ancestor of type T.
        var parent = VisualTreeHelper.GetParent(start);
        while (parent is not null && parent is not T)
        {
            parent = VisualTreeHelper.GetParent(parent);
        }
        return parent as T;
    }
}
