/*
 * Shows document HTML in an embedded WebView2 with scripts, resource requests, new windows,
 * downloads and any navigation it did not start itself disabled. While Covered is true or
 * SetScrolled(true) is in effect, it swaps in a PNG snapshot of the page. Show runs on Loaded and
 * on Html changes; it creates the browser once through the shared _init task and navigates to the
 * HTML string. Cover captures the snapshot and toggles between the live view and the Image.
 * ApplyZoom maps Fit, Zoom and the control size to the browser zoom. A failure in Show sets
 * _failed, after which only the placeholder text appears.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BraviVo.Core;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace BraviVo.Desktop.Controls;

/// <summary>Belgenin HTML'ini betiksiz ve ağsız bir WebView2'de gösteren canlı önizleme;<para/>
/// örtüldüğünde ya da kaydırıldığında ekran görüntüsüne geçer.</summary>
public sealed class InvoicePreview : Grid
{
    /// <summary>false ise yalnız yer tutucu gösterilir; WebView2 başlatılmaz.</summary>
    public static bool Enabled { get; set; } = true;

    /// <summary>
    /// Null until Initialise creates it; the members that use it treat null as not ready.
    /// </summary>
    private WebView2? _view;
    private readonly TextBlock _placeholder;
    private readonly Image _still;
    /// <summary>
    /// Covered or _scrolled on its own is enough to switch to the snapshot.
    /// </summary>
    private bool _scrolled;

    public InvoicePreview()
    {
        // Stretch None combined with the explicit size set in Cover shows the snapshot at the live
        // view's size, anchored top-left.
        _still = new Image
        {
            Stretch = Stretch.None,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Visibility = Visibility.Collapsed,
        };
        _placeholder = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(24),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            MaxWidth = 420,
        };
        // A resource reference keeps the colour in step with theme changes.
        _placeholder.SetResourceReference(TextBlock.ForegroundProperty, "Mo.Soluk");
        Children.Add(_placeholder);
        // Initialise later inserts the WebView at index 0, so it sits beneath both of these.
        Children.Add(_still);

        // Show ignores calls made before the control is loaded, so Loaded starts the first
        // display.
        Loaded += (_, _) => Show();

        SizeChanged += (_, _) => ApplyZoom();
    }

    public static readonly DependencyProperty HtmlProperty = DependencyProperty.Register(
        nameof(Html), typeof(string), typeof(InvoicePreview),
        new PropertyMetadata("", (d, _) => ((InvoicePreview)d).Show()));

    public string Html
    {
        get => (string)GetValue(HtmlProperty);
        set => SetValue(HtmlProperty, value);
    }

    /// <summary>Önizleme yüklenemezse (WebView2 çalışma zamanı yok, hata durumu)<para/>
    /// bu yazı gösterilir.</summary>
    public static readonly DependencyProperty UnavailableTextProperty = DependencyProperty.Register(
        nameof(UnavailableText), typeof(string), typeof(InvoicePreview), new PropertyMetadata(""));

    public string UnavailableText
    {
        get => (string)GetValue(UnavailableTextProperty);
        set => SetValue(UnavailableTextProperty, value);
    }


    /// <summary>true ⇒ belge ekran görüntüsü olarak gösterilir; false ⇒ canlı önizleme yeniden gösterilir.</summary>
    public static readonly DependencyProperty CoveredProperty = DependencyProperty.Register(
        nameof(Covered), typeof(bool), typeof(InvoicePreview),
        new PropertyMetadata(false, (d, _) => ((InvoicePreview)d).Cover()));

    public bool Covered
    {
        get => (bool)GetValue(CoveredProperty);
        set => SetValue(CoveredProperty, value);
    }

    /// <summary>Belge kaydırılırken de ekran görüntüsüne geçilir.</summary>
    public void SetScrolled(bool scrolled)
    {
        // Repeating the same value does not start another capture.
        if (_scrolled == scrolled) return;
        _scrolled = scrolled;
        Cover();
    }

    /// <summary>Ekran görüntüsünün boyutu ekranın DPI ölçeğine göre ayarlanır.</summary>
    private async void Cover()
    {
        // Before the browser exists, or after a failure, there is nothing to swap.
        if (_view is null || _failed) return;
        if (!Covered && !_scrolled)
        {
            _still.Visibility = Visibility.Collapsed;
            _view.Visibility = Visibility.Visible;
            return;
        }
        var core = _view.CoreWebView2;
        // If no navigation has completed yet, no capture is taken; the NavigationCompleted handler
        // calls Cover again once the page is rendered.
        if (core is null || !IsRendered || string.IsNullOrEmpty(Shown)) return;
        try
        {
            using var mem = new MemoryStream();
            // Covered or _scrolled can change during this await, which is why they are checked
            // again after the capture.
            await core.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, mem);
            mem.Position = 0;
            var bitmap = new System.Windows.Media.Imaging.BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole stream now, before mem is disposed at the end of the try
            // block.
            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bitmap.StreamSource = mem;
            bitmap.EndInit();
            bitmap.Freeze();
            var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this).DpiScaleX;
            _still.Source = bitmap;
            // Pixel size is converted back to device-independent units. At 150% scaling (DpiScaleX
            // 1.5), a 1200-pixel capture is shown 800 units wide.
            _still.Width = bitmap.PixelWidth / dpi;
            _still.Height = bitmap.PixelHeight / dpi;
        }
        catch (Exception e) when (e is InvalidOperationException or IOException or NotSupportedException
                                    or COMException or ArgumentException)
        {
            _still.Source = null;   // ekran görüntüsü alınamadı
        }
        if (!Covered && !_scrolled) return;   // bu arada canlı görünüme dönüldü
        _still.Visibility = Visibility.Visible;
        _view.Visibility = Visibility.Collapsed;
    }

    /// <summary>true ise yer tutucu yazıya son hata da eklenir.</summary>
    public static bool DebugText { get; set; } = Environment.GetEnvironmentVariable("BRAVIVO_ONIZLEME_HATA") == "1";

    /// <summary>Engellenen kaynak isteklerinin sayısı.</summary>
    public int BlockedRequests { get; private set; }

    /// <summary>İptal edilen (önizlemenin kendi başlatmadığı) gezinmelerin sayısı.</summary>
    public int CancelledNavigations { get; private set; }

    public bool? ScriptsEnabled => _view?.CoreWebView2?.Settings.IsScriptEnabled;

    public string? DocumentTitle => _view?.CoreWebView2?.DocumentTitle;

    internal void TryNavigate(string url) => _view?.CoreWebView2?.Navigate(url);

    /// <summary>
    /// True only while the snapshot is visible and the browser, if it exists, is not.
    /// </summary>
    public bool ShowsStill => _still.Visibility == Visibility.Visible && _view?.Visibility != Visibility.Visible;

    /// <summary>Ekran görüntüsünün ortasındaki pikselin rengi; görüntü yoksa null.</summary>
    public System.Windows.Media.Color? StillColor
    {
        get
        {
            if (_still.Source is not BitmapSource src) return null;
            // Converting to Bgra32 fixes the byte order as blue, green, red, alpha, which the next
            // lines reorder into ARGB.
            var conv = new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);
            var px = new byte[4];
            // For an 800×600 snapshot this reads the one pixel at (400, 300), with a stride of 4
            // bytes.
            conv.CopyPixels(new Int32Rect(conv.PixelWidth / 2, conv.PixelHeight / 2, 1, 1), px, 4, 0);
            return Color.FromArgb(px[3], px[2], px[1], px[0]);
        }
    }

    public string? Shown { get; private set; }

    public bool IsRendered { get; private set; }

    /// <summary>
    /// Set just before NavigateToString and consumed by the NavigationStarting handler, so exactly
    /// one navigation is allowed per Show call.
    /// </summary>
    private bool _navigatingOwn;
    private bool _failed;
    private async void Show()
    {
        if (!IsLoaded) return;
        if (!Enabled || _failed)
        {
            // Disabled previews show a fixed text; failed ones show UnavailableText.
            _placeholder.Text = Enabled ? UnavailableText
                : "Belgenin görünümü bu çizimde gösterilmez (tarayıcısız çizim).";
            _placeholder.Visibility = Visibility.Visible;
            return;
        }
        try
        {
            // ??= keeps initialisation to a single run: a call that arrives while an earlier one
            // is still awaiting waits on the same task.
            _init ??= Initialise();
            await _init;
            if (_view?.CoreWebView2 is not { } core) return;
            var html = Html ?? "";
            // HTML equal to what is already shown causes no reload. Null counts as "".
            if (html == Shown) return;
            Shown = html;
            // Cleared until NavigationCompleted, so Cover and Print hold off in the meantime.
            IsRendered = false;
            _navigatingOwn = true;
            // An empty string is replaced by a minimal empty document.
            core.NavigateToString(html.Length == 0 ? "<html><body></body></html>" : html);
        }
        catch (Exception e)
        {
            // Nothing shown here resets this flag, so every later Show call only shows the
            // placeholder.
            _failed = true;
            LastError = e.GetType().Name + ": " + e.Message;
            if (_view is not null) _view.Visibility = Visibility.Collapsed;
            _placeholder.Text = UnavailableText + (DebugText ? " · " + LastError : "");
            _placeholder.Visibility = Visibility.Visible;
        }
    }

    public string? LastError { get; private set; }

    private Task? _init;

    private async Task Initialise()
    {
        // A non-empty environment variable overrides the browser data folder.
        var env = Environment.GetEnvironmentVariable("BRAVIVO_WEBVIEW2_KLASOR");
        var dataFolder = env is { Length: > 0 } ? env
            : AppIdentity.DataPath("WebView2");
        var environment = await CoreWebView2Environment.CreateAsync(null, dataFolder,
            new CoreWebView2EnvironmentOptions
            {
                AllowSingleSignOnUsingOSPrimaryAccount = false,
                AreBrowserExtensionsEnabled = false,
            });
        _view ??= new WebView2
        {
            DefaultBackgroundColor = System.Drawing.Color.FromArgb(0xFF, 0xEE, 0xF0, 0xF3),
        };
        // Inserted at index 0 so the placeholder and the snapshot draw on top of it.
        if (!Children.Contains(_view)) Children.Insert(0, _view);
        await _view.EnsureCoreWebView2Async(environment);
        var core = _view.CoreWebView2!;
        var st = core.Settings;
        st.IsScriptEnabled = false;
        st.AreDefaultScriptDialogsEnabled = false;
        st.IsWebMessageEnabled = false;
        st.AreDefaultContextMenusEnabled = false;
        st.AreDevToolsEnabled = false;
        st.IsStatusBarEnabled = false;
        st.AreBrowserAcceleratorKeysEnabled = false;
        st.IsPasswordAutosaveEnabled = false;
        st.IsGeneralAutofillEnabled = false;
        st.IsZoomControlEnabled = false;
        // Tüm kaynak istekleri 403 ile yanıtlanır; belge ağa çıkamaz.
        core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
        // Every request matched by the "*" filter is answered with 403 and counted, so resources
        // referenced by the HTML never load.
        core.WebResourceRequested += (_, e) =>
        {
            e.Response = core.Environment.CreateWebResourceResponse(null, 403, "Forbidden", "");
            BlockedRequests++;
        };
        // Yalnız önizlemenin kendi başlattığı gezinmeye izin verilir.
        core.NavigationStarting += (_, e) =>
        {
            // The first navigation after Show passes and clears the flag; any navigation after it,
            // such as a link click, is cancelled and counted.
            if (_navigatingOwn) { _navigatingOwn = false; return; }
            e.Cancel = true;
            CancelledNavigations++;
        };
        // Marking the request handled without supplying a window means no new window opens.
        core.NewWindowRequested += (_, e) => e.Handled = true;
        core.DownloadStarting += (_, e) => e.Cancel = true;
        // Once the page has rendered, the zoom is re-applied and any snapshot that was skipped
        // while loading is taken now.
        core.NavigationCompleted += (_, _) =>
        {
            IsRendered = true;
            ApplyZoom();
            if (!Covered && !_scrolled) return;
            if (_view?.Visibility == System.Windows.Visibility.Visible) Cover();
        };
        // The placeholder is hidden only after initialisation has succeeded.
        _placeholder.Visibility = Visibility.Collapsed;
        ApplyZoom();
    }

    private void ApplyZoom()
    {
        if (_view is null || ActualWidth <= 0) return;
        // The width fit leaves 8 units of slack: a 838-wide control gives (838−8)/830 = 1.0.
        var byWidth = (ActualWidth - 8) / 830.0;
        double zoom;
        switch (Fit)
        {
            case "sayfa":
                // The page fit also uses the height: 838×600 gives min(1.0, 592/1150 ≈ 0.515) =
                // 0.515.
                zoom = Math.Clamp(Math.Min(byWidth, (ActualHeight - 8) / 1150.0), 0.30, 1.25); break;
            case "elle":
                zoom = Math.Clamp(Zoom, 0.30, 3.00); break;
            default:
                // Any other Fit value, including the default, fits the width: a 300-wide control
                // gives 0.35, which is raised to 0.45.
                zoom = Math.Clamp(byWidth, 0.45, 1.25); break;
        }
        _view.ZoomFactor = zoom;
        // The effective zoom is written back through SetCurrentValue so bindings stay intact. In
        // manual mode this re-enters ApplyZoom once, computes the same value, and stops at the
        // tolerance check.
        if (Math.Abs(Zoom - zoom) > 0.0005) SetCurrentValue(ZoomProperty, zoom);
    }

    public static readonly DependencyProperty FitProperty = DependencyProperty.Register(
        nameof(Fit), typeof(string), typeof(InvoicePreview), new PropertyMetadata("genislik", (d, _) => ((InvoicePreview)d).ApplyZoom()));

    public string Fit
    {
        get => (string)GetValue(FitProperty);
        set => SetValue(FitProperty, value);
    }

    public static readonly DependencyProperty ZoomProperty = DependencyProperty.Register(
        nameof(Zoom), typeof(double), typeof(InvoicePreview),
        new FrameworkPropertyMetadata(1.0,
            FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            (d, _) => { if (((InvoicePreview)d).Fit == "elle") ((InvoicePreview)d).ApplyZoom(); }));

    public double Zoom
    {
        get => (double)GetValue(ZoomProperty);
        set => SetValue(ZoomProperty, value);
    }

    public double? CurrentZoomFactor => _view?.ZoomFactor;

    public bool Print()
    {
        var core = _view?.CoreWebView2;
        // Printing waits until the page has finished rendering.
        if (core is null || !IsRendered) return false;
        try
        {
            core.ShowPrintUI(CoreWebView2PrintDialogKind.Browser);
            return true;
        }
        catch (Exception e) when (e is InvalidOperationException or COMException or NotImplementedException)
        {
            LastError = e.GetType().Name;
            return false;
        }
    }
}
