/*
 * A sync wizard window that holds no flow state of its own. It fills fixed texts into XAML
 * elements, uses the view model as DataContext and listens to its PropertyChanged. Cancel and the
 * advanced toggle only forward to the view model. The window closes only when the view model
 * reports Closed as true, and the body scrolls back to the top when Step changes.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using BraviVo.Presentation.Mvvm;
using BraviVo.Presentation.ViewModels;

namespace BraviVo.Desktop;

/// Eşitleme sihirbazı; adım ve akış durumu ViewModel'dedir.
public partial class SyncWizardDialog : Window
{
    /// <summary>
    /// Kept so the click handlers can run commands and read Closed and AdvancedOpen.
    /// </summary>
    private readonly SyncWizardViewModel _vm;

    public SyncWizardDialog(SyncWizardViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        Title = vm.Title;
        CancelButton.Content = "Vazgeç";
        NextButton.Content = "İleri";
        BackButton.Content = "Geri";
        SaveButton.Content = "Kaydet ve karşılaştır";
        CardBackupTitle.Text = "Yedek al";
        CardBackupNote.Text = "Yeni ve değişen dosyaları başka bir yere kopyalar; her gece çalışır. Üzerine yazılan dosyaların eski hâli 30 gün saklanır. Bu gerçek bir yedek arşivi değildir.";
        CardUpdateTitle.Text = "Güncelle";
        CardUpdateNote.Text = "Kaynaktaki yeni ve değişen dosyaları hedefe kopyalar. Hedefte hiçbir şey silinmez. Süzgeçleri, zamanlamayı ve saklama süresini siz seçersiniz.";
        CardMirrorTitle.Text = "Yansıt";
        CardMirrorNote.Text = "Hedefi kaynağın birebir kopyası yapar. Kaynakta olmayan hedef dosyalar sürüm klasörüne alınarak kaldırılır.";
        CardTwoWayTitle.Text = "İki yönlü";
        CardTwoWayNote.Text = "İki klasördeki değişiklikleri birbirine yansıtır. Çakışmada iki kopya da saklanır; hiçbir dosya kaybolmaz.";
        NameLabel.Text = "Görev adı";
        NameHelp.Text = "Ad listede ve bildirimlerde görünür; müşteri adı gibi kişisel bilgi yazmamanız önerilir.";
        AutomationProperties.SetName(NameBox, "Görev adı");

        var wa = SystemParameters.WorkArea; // ekranı taşırma
        Width = System.Math.Min(Width, System.Math.Max(MinWidth, wa.Width - 32));
        // Unlike the notice dialogs, the height floor here is the window's own MinHeight, not a
        // fixed 320.
        Height = System.Math.Min(Height, System.Math.Max(MinHeight, wa.Height - 32));

        // ViewModel bildirimleri: kapanış ve adım değişimi.
        _vm.PropertyChanged += OnVmChanged;
        ThemeManager.Track(this);
        // Initial focus goes to Cancel, not Next.
        Loaded += (_, _) => CancelButton.Focus();
    }

    /// <summary>
    /// Cancel does not close the window itself; the window closes only if CancelCommand leads the
    /// view model to report Closed as true.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => _vm.CancelCommand.Execute(null);

    /// Kapanış bildiriminde pencere kapanır; adım değişince içerik en üstten
    /// başlar.
    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Both the property name and its value are checked, so a Closed notification while Closed
        // is false leaves the window open.
        if (e.PropertyName == nameof(SyncWizardViewModel.Closed) && _vm.Closed) Close();
        else if (e.PropertyName == nameof(SyncWizardViewModel.Step)) BodyScroll.ScrollToTop();
    }

    /// Ayrıntılı ayarları açar ya da kapatır.
    private void Advanced_Click(object sender, RoutedEventArgs e) => _vm.AdvancedOpen = !_vm.AdvancedOpen;
}
