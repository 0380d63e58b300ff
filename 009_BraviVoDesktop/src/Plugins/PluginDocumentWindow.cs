using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using BraviVo.Presentation;
using BraviVo.Presentation.Plugins;

namespace BraviVo.Desktop.Plugins;

/// <summary>
/// Belge penceresi: Hazır bir belgeyi çerçeveden çıkarıp tam ekran yapmak
/// için — "Genişlet" işlemi, sayfanın kendi çağrısı değil, kabuğun çerçeve
/// üstündeki bir yolu.
///
/// Önizleme penceresinden kasten ayrı: önizleme üretilmiş bir çıktıyı gösterir
/// ve baskı düğmeleri taşır; bu pencere ise eklentinin hazır bir sayfasını odağa
/// alır, neyle üretildiğine (metin, tablo, grafik, ayraç…) bakmaksızın.
///
/// Aynı anda en çok bir tane açılır.
/// </summary>
public sealed class PluginDocumentWindow : Window
{
    /// <summary>Açık tek belge penceresi; yoksa null.</summary>
    public static PluginDocumentWindow? Current { get; private set; }

    /// <summary>Pencerenin yerleştirmesi — uygulama verir; sınamada boş.</summary>
    internal static System.Action<System.Windows.Window>? Placing { get; set; }

    private readonly string _pluginId;
    private readonly string _revision;

    /// <summary>Pencerede gösterilen eklenti sayfası.</summary>
    public PluginView View { get; private set; }

    private PluginDocumentWindow(PluginUiHost host, string name, string document, string address)
    {
        _pluginId = host.PluginId;
        _revision = host.Revision;
        Width = 900; Height = 720; MinWidth = 420; MinHeight = 320;
        // The window is capped at 90% of the work area, so on a 1000-pixel-high work area the
        // height becomes 900 instead of the full size.
        Width = System.Math.Min(Width, System.Windows.SystemParameters.WorkArea.Width * 0.9);
        Height = System.Math.Min(Height, System.Windows.SystemParameters.WorkArea.Height * 0.9);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = true;
        UseLayoutRounding = true;
        // Resource references rather than fixed values let the background and text colours follow
        // a theme switch while the window is open.
        SetResourceReference(BackgroundProperty, "Mo.Zemin");
        SetResourceReference(ForegroundProperty, "Mo.Metin");
        try { Icon = new System.Windows.Media.Imaging.BitmapImage(new System.Uri(
            "pack://application:,,,/CalvaviaPusula;component/Assets/Icon/uygulama.ico")); }
        catch (System.Exception ex) when (ex is System.IO.IOException or System.UriFormatException
            or System.NotSupportedException) { }

        View = new PluginView(host,
            "Uygulamanın sayfası için Microsoft Edge WebView2 gerekir; bu bilgisayarda bulunamadı.",
            address, PluginViewRole.Document);
        Content = View;
        Title = PluginTexts.DocumentTitle(name, document);

        // Renkler elle atanmış değil: her ekran aynı zemin anahtarlarından
        // çizilir; tema değişince sayfa da bilgilendirilir.
        ThemeManager.Track(this);
        // The handler is kept in a variable so the Closed handler can unsubscribe the same
        // instance; otherwise the static event would keep every closed window alive.
        EventHandler theme = (_, _) => View.ThemeChanged();
        ThemeManager.Changed += theme;
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) { e.Handled = true; Close(); }
        };
        Closed += (_, _) =>
        {
            ThemeManager.Changed -= theme;
            View.Close();
            // Clears Current only when it still refers to this window, so closing an older window
            // cannot clear a newer one that has already replaced it.
            if (ReferenceEquals(Current, this)) Current = null;
        };
    }

    /// <param name="host">Üretildiği koltuğun yuvası — sunucu adresi ve şablon kökü buradan.</param>
    /// <param name="address">Adres; yetki alanı bunun KENDİ yuvası olmalı (<see cref="PluginUiPolicy.IsOwn"/>).</param>
    public static PluginDocumentWindow? Open(PluginUiHost host, string name,
        string document, string address)
    {
        // An address outside this plugin's own slot opens nothing and returns null.
        if (!PluginUiPolicy.IsOwn(address, host.PluginId)) return null;
        // Aynı eklentinin aynı sürümündeki açık pencere yeniden kullanılır; değilse
        // eskisi kapatılıp belge yeni pencerede açılır.
        if (Current is { } open && open._pluginId == host.PluginId && open._revision == host.Revision)
        {
            open.Title = PluginTexts.DocumentTitle(name, document);
            open.View.GoTo(address, true);
            if (open.WindowState == WindowState.Minimized) open.WindowState = WindowState.Normal;
            open.Activate();
            return open;
        }
        // The previous window is closed before the new one is created, keeping at most one
        // document window open.
        Current?.Close();
        var window = new PluginDocumentWindow(host, name, document, address);
        // Sahip: etkin ve görünür olan, belge penceresi olmayan pencere; yoksa ana pencere.
        var owner = System.Windows.Application.Current?.Windows.OfType<Window>()
                        .FirstOrDefault(w => w.IsActive && w.IsVisible
                            && w is not PluginDocumentWindow)
                    ?? System.Windows.Application.Current?.MainWindow;
        // The reference check stops the new window from being made its own owner, which WPF
        // rejects.
        if (owner is not null && owner.IsVisible && !ReferenceEquals(owner, window)) window.Owner = owner;
        else window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Placing?.Invoke(window);
        // Current is set before Show, so a call arriving during Show already sees this window.
        Current = window;
        window.Show();
        return window;
    }
}
