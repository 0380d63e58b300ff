/*
 * Converts plugin-supplied HTML bytes to PDF bytes, saves them to a user-chosen file, or opens a
 * preview window, always doing the work on the WPF UI thread through OnUi. ToPdfAsync and
 * SavePdfAsync both go through PrintAsync, which renders the document in a hidden WebView2 window
 * and then closes and disposes that window. SavePdfAsync asks for the target path first, checks
 * its extension, converts the document, writes the file and then opens it through _open.
 * PreviewAsync instead hands the stored document to a PluginPrintWindow and keeps it in Previews
 * until it closes. Without a running WPF application, all three public methods return a completed
 * null result and do no work.
 */
using System.Threading;
using System.Windows;
using BraviVo.Core.Plugins;
using BraviVo.Presentation.Plugins;
using Microsoft.Web.WebView2.Wpf;

namespace BraviVo.Desktop.Plugins;

internal sealed class PluginDocumentPrinter : IPluginDocumentPrinter
{
    /// <summary>
    /// Maps a plugin id to its UI host. A null result makes PrintAsync return null and PreviewAsync
    /// return "YETENEK_PDF".
    /// </summary>
    private System.Func<string, PluginUiHost?> hosts;
    private IPluginFileDialogs dialogs;
    private readonly System.Action<string> _open;
    private readonly System.Func<bool> _hasPrinter;

    /// <param name="hosts">Eklentinin ekranlarının yuvalarını veren kanıt.</param>
    /// <param name="dialogs">Kaydet iletişim kutusunun kendisi.</param>
    public PluginDocumentPrinter(System.Func<string, PluginUiHost?> hosts,
        IPluginFileDialogs dialogs, System.Action<string>? open = null,
        System.Func<bool>? hasPrinter = null)
    {
        this.hosts = hosts;
        this.dialogs = dialogs;
        // If no delegates are supplied, the PluginDocumentBrowser helpers are used. Both delegates
        // are also passed on to each PluginPrintWindow.
        _open = open ?? PluginDocumentBrowser.OpenWithShell;
        _hasPrinter = hasPrinter ?? PluginDocumentBrowser.HasPrinter;
        Previews = new System.Collections.Generic.List<PluginPrintWindow>();
    }

    /// <summary>Son dönüşümdeki sayaçlar — tanı ve testler içindir.</summary>
    internal PluginDocumentBrowser.Counters? LastCounters { get; private set; }

    /// <summary>Açık önizleme pencereleri.</summary>
    internal System.Collections.Generic.List<PluginPrintWindow> Previews { get; }

    /// <summary>Önizleme penceresini uygulamanın pencere yerleştirmesi.
    /// Sınamada boş; çalışma ortamında kabuk bunu verir.</summary>
    internal System.Action<System.Windows.Window>? Placing { get; set; }

    /// <summary>Görsel ağacına dokunan her iş UI iş parçacığında koşar; uygulama
    /// yoksa iş yapılmaz ve sonuç boş döner.</summary>
    private static System.Threading.Tasks.Task<T?> OnUi<T>(
        System.Func<System.Threading.Tasks.Task<T?>> work) where T : class
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null) return System.Threading.Tasks.Task.FromResult<T?>(null);
        // InvokeAsync on a Func<Task<T?>> yields a Task<Task<T?>>. Unwrap flattens it, so the
        // returned task completes when the async work finishes, not when it is merely started on
        // the dispatcher.
        return System.Threading.Tasks.TaskExtensions.Unwrap(dispatcher.InvokeAsync(work).Task);
    }

    private async System.Threading.Tasks.Task<byte[]?> PrintAsync(string pluginId,
        byte[] html, bool landscape, CancellationToken ct)
    {
        // When views are disabled or the plugin has no host, no window is created and LastCounters
        // keeps the previous run's values.
        if (!PluginView.Enabled || hosts(pluginId) is not { } host) return null;
        // A fresh Counters object is published before conversion starts, so LastCounters reflects
        // this attempt even if it fails partway.
        var counters = LastCounters = new PluginDocumentBrowser.Counters();
        // Görünmez bir pencerede, ekranın dışında basılır.
        var view = new WebView2 { DefaultBackgroundColor = System.Drawing.Color.White };
        var window = new Window
        {
            Content = view,
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            ShowActivated = false,
            ShowInTaskbar = false,
            Left = -12000,
            Top = -12000,
            Width = 800,
            Height = 1100,
            Title = "",
        };
        try
        {
            window.Show();
            // The host stores the HTML, and the path it returns is what the view navigates to.
            var path = host.PutDocument(html);
            var core = await PluginDocumentBrowser.OpenAsync(view, host, path, counters);
            // A false load result ends the conversion with null without recording an error.
            if (!await PluginDocumentBrowser.LoadAsync(core, path, ct)) return null;
            return await PluginDocumentBrowser.PdfAsync(core, landscape);
        }
        catch (System.Exception ex) when (ex is not System.OperationCanceledException)
        {
            // Cancellation propagates to the caller. Any other exception is reduced to its type
            // name in the counters and yields null.
            counters.LastError = ex.GetType().Name;
            return null;
        }
        finally
        {
            // This block runs on every exit path, including cancellation, so the hidden window and
            // its WebView2 never outlive a single conversion.
            window.Close();
            view.Dispose();
        }
    }

    public System.Threading.Tasks.Task<byte[]?> ToPdfAsync(string pluginId, byte[] html,
        bool landscape, CancellationToken ct) =>
        // WebView2 UI iş parçacığına bağlıdır; dönüşüm orada yapılır.
        OnUi(() => PrintAsync(pluginId, html, landscape, ct));

    public System.Threading.Tasks.Task<string?> SavePdfAsync(string pluginId, byte[] html,
        bool landscape, string suggestedName, CancellationToken ct) =>
        OnUi(async () =>
        {
            // Dönüşümden ÖNCE sorulur — önce emek harcayıp sonra yeri sormak değil.
            var path = await dialogs.PickFileToSaveAsync(pluginId, html.Length, "pdf",
                suggestedName, ct);
            if (path is null) return "YETENEK_VAZGECILDI";
            // The extension check ignores case, so "report.PDF" passes while "report.txt" returns
            // YETENEK_UZANTI before any conversion is done.
            if (!string.Equals(System.IO.Path.GetExtension(path), ".pdf",
                System.StringComparison.OrdinalIgnoreCase)) return "YETENEK_UZANTI";
            var pdf = await PrintAsync(pluginId, html, landscape, ct);
            // A failed conversion and a failed write produce the same code, and in both cases
            // _open is not called.
            if (pdf is null || !PluginDocumentBrowser.Write(path, pdf)) return "YETENEK_PDF";
            // Kaydedilen dosya kabukla açılır.
            _open(path);
            return null;
        });

    public System.Threading.Tasks.Task<string?> PreviewAsync(string pluginId, byte[] html,
        bool landscape, string title, CancellationToken ct) =>
        OnUi(() =>
        {
            var host = hosts(pluginId);
            // With no host, no window is created and a failure code is returned.
            if (host is null) return System.Threading.Tasks.Task.FromResult<string?>("YETENEK_PDF");
            var window = new PluginPrintWindow(host, host.PutDocument(html), landscape, title,
                dialogs, _open, _hasPrinter);
            // Modsuz: önizleme açıkken diğer ekranlar kilitlenmesin. Sahip yalnız ana
            // pencere görünürken; değilse ekranın ortasında açılır.
            var owner = System.Windows.Application.Current?.MainWindow;
            if (owner is not null && owner.IsVisible) window.Owner = owner;
            else window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // Removing the window in its Closed handler keeps Previews limited to windows that are
            // still open.
            window.Closed += (_, _) => Previews.Remove(window);
            Previews.Add(window);
            // Yerleştirme pencere gösterilmeden önce uygulanır.
            Placing?.Invoke(window);
            window.Show();
            // Returns as soon as the window is shown; the caller does not wait for the preview to
            // close.
            return System.Threading.Tasks.Task.FromResult<string?>(null);
        });
}
