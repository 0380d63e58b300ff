using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BraviVo.Presentation.ViewModels;

namespace BraviVo.Desktop.Views;

/// <summary>
/// Eşitleme ekranı code-behind'ı.
/// Ekran geçişleri viewmodel'in <see cref="SyncPageViewModel.Screen"/>'indedir; view
/// yalnızca kolon genişliklerini ona göre açar/kapatır.
/// </summary>
public partial class SyncView : UserControl
{
    /// <summary>
    /// Dar eşik — bu genişliğin altında iki kolon tek kolona düşer.
    /// </summary>
    public const double TwoColumnWidth = 720;

    /// <summary>
    /// Null whenever the DataContext is not a SyncPageViewModel, so every handler below checks it
    /// before use.
    /// </summary>
    private SyncPageViewModel? Page => DataContext as SyncPageViewModel;

    public SyncView()
    {
        InitializeComponent();
        SizeChanged += (_, _) => UpdateLayoutMode();
        // Unsubscribes from the old page before subscribing to the new one, so a replaced
        // viewmodel no longer drives these columns.
        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is SyncPageViewModel oldp) oldp.PropertyChanged -= OnPageChanged;
            if (e.NewValue is SyncPageViewModel newp) newp.PropertyChanged += OnPageChanged;
            UpdateLayoutMode();
        };
        // Layout is recomputed on load, resize and context change, because ActualWidth is zero
        // until the first layout pass.
        Loaded += (_, _) => UpdateLayoutMode();
        PreviewKeyDown += OnKeyDown;
    }

    private void OnPageChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // An empty property name means every property may have changed, so the columns are
        // recomputed in that case too.
        if (e.PropertyName is nameof(SyncPageViewModel.ShowList) or nameof(SyncPageViewModel.ShowDetail)
            or nameof(SyncPageViewModel.Screen) or "")
            UpdateColumns();
    }

    /// <summary>Narrow geçidini ve iki kolonun genişliklerini yeniden hesaplar.</summary>
    private void UpdateLayoutMode()
    {
        var p = Page;
        // Zero width before layout would wrongly mark the view as narrow, since 0 is below 720.
        if (p == null || ActualWidth <= 0)
            return;
        // Narrow is set on the viewmodel, so ShowList and ShowDetail there can react to the width;
        // at 719px it is narrow, at 720px it is wide.
        p.Narrow = ActualWidth < TwoColumnWidth;
        UpdateColumns();
    }

    /// <summary>
    /// Geniş: iki kolon — liste 300px, ayraç 16px, ayrıntı kalanın tamamı.
    /// Dar: liste açıkken ayrıntı kapalı (liste tüm alanı alır), ayrıntı açıkken liste
    /// kapalı — aynı anda iki kolon yoktur.
    /// </summary>
    private void UpdateColumns()
    {
        var p = Page;
        if (p == null)
            return;
        if (!p.Narrow)
        {
            ListColumn.Width = new GridLength(300);
            GapColumn.Width = new GridLength(16);
            DetailColumn.Width = new GridLength(1, GridUnitType.Star);
            // Puts the list back in the first single column in case an earlier layout moved it.
            Grid.SetColumn(TaskList, 0);
            Grid.SetColumnSpan(TaskList, 1);
            return;
        }
        // In narrow mode only one of the list and detail columns gets the star width, and the
        // other collapses to zero.
        GapColumn.Width = new GridLength(0);
        bool showList = p.ShowList;
        ListColumn.Width = showList ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        DetailColumn.Width = showList ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
    }

    private void TaskRow_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is SyncTaskRowViewModel row && Page != null)
            Page.SelectedTask = row;
    }

    private void DetailBack_Click(object sender, RoutedEventArgs e)
    {
        if (Page != null)
            Page.SelectedTask = null;
    }

    private void PreviewCancel_Click(object sender, RoutedEventArgs e)
    {
        Page?.BackToListCommand.Execute(null);
    }

    /// <summary>
    /// Önizlemede klavye kısayolları: "/" ve Ctrl+F arama kutusuna focus verir ve
    /// mevcut metni seçer. "/" yalnız odak bir metin kutusunda değilken çalışır ki
    /// normal "/" yazımı bozulmasın; Ctrl+F her zaman geçerli.
    /// </summary>
    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        var p = Page;
        if (p == null || !p.IsPreview)
            return;
        // Oem2 is the "/" key on the usual layout; Shift or any other modifier disables this
        // shortcut.
        bool slashFocus = e.Key == Key.Oem2 && Keyboard.Modifiers == ModifierKeys.None
            && Keyboard.FocusedElement is not TextBox;
        bool ctrlF = e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control;
        if (!slashFocus && !ctrlF)
            return;
        // Select-all makes typing replace the current search text.
        SearchBox.Focus();
        SearchBox.SelectAll();
        // Marked handled so the "/" or F key is not also typed into the search box.
        e.Handled = true;
    }
}
