using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using BraviVo.Desktop.Controls;
using BraviVo.Presentation.ViewModels;

namespace BraviVo.Desktop;

/// Yurt dışı aktarım onayı yüzeyi. Paragrafları ViewModel'den okuyan
/// aynı RichParagraph boru hattına oturur — burada yeniden metin yazılmaz
/// (SyncNoticeDialog ile aynı desen).
public partial class SyncConsentDialog : Window
{
    private readonly SyncConsentViewModel _vm;

    public SyncConsentDialog(SyncConsentViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        Title = vm.Title;
        NoticeButton.Content = "Aydınlatma metni";
        CancelButton.Content = "Vazgeç";
        ContinueButton.Content = "Devam";
        AutomationProperties.SetName(TextScroll, "Yurt dışı aktarım uyarısı");

        // Taslak işareti en üstte, kalın — paragraflardan ayrık.
        if (vm.ShowDraftMark)
        {
            var draft = new TextBlock
            {
                Text = vm.DraftMark,
                TextWrapping = TextWrapping.Wrap,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 10),
            };
            draft.SetResourceReference(TextBlock.ForegroundProperty, "Mo.Uyari");
            Body.Children.Add(draft);
        }

        // Fill appends after the draft mark, so the mark stays the first child of Body.
        RichParagraph.Fill(Body, this, vm.Paragraphs);

        // Pencere çalışma alanına sığsın, paragraflar ScrollViewer'da
        // akmaya devam etsin.
        var work = SystemParameters.WorkArea;
        // Example: a 1366-wide work area gives min(640, max(420, 1334)) = 640; at 400 wide, max
        // keeps it at MinWidth 420.
        Width = Math.Min(Width, Math.Max(MinWidth, work.Width - 32));
        Height = Math.Min(Height, Math.Max(320, work.Height - 32));

        ThemeManager.Track(this);
        // Güvenli seçenek: odak vazgeçte başlar, devamda değil.
        Loaded += (_, _) => CancelButton.Focus();
    }

    /// <summary>
    /// Continue is also gated in XAML by the checkbox, but this runs ContinueCommand and checks the
    /// ViewModel state, so an unaccepted click never closes.
    /// </summary>
    private void Continue_Click(object sender, RoutedEventArgs e)
    {
        _vm.ContinueCommand.Execute(null);
        if (!_vm.Confirmed) return;
        Close();
    }

    /// <summary>
    /// The close button in the title row also routes here, so every dismissal without consent runs
    /// CancelCommand.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        _vm.CancelCommand.Execute(null);
        Close();
    }
}
