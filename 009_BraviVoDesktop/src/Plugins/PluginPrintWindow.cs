/*
 * Shows a plugin document in an embedded WebView2 so it can be saved as a PDF or sent to the
 * system print dialog. Loading the window runs Start, which creates the browser, opens it through
 * PluginDocumentBrowser and loads the document URL. Only a successful load sets IsReady and
 * enables the PDF and Print buttons. SavePdfAsync and Print both return early unless _core is set
 * and IsReady is true, and they report problems in the status bar. Closing the window disposes the
 * browser and clears _core, so later calls do nothing.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using BraviVo.Core.Plugins;
using BraviVo.Presentation.Plugins;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace BraviVo.Desktop.Plugins;

/// <summary>
/// Eklenti belgesinin yazdırma önizlemesi: belgeyi yerleşik tarayıcıda (WebView2) gösterir. Belge PDF olarak
/// kaydedilebilir (<see cref="PluginDocumentBrowser.PdfAsync"/>) ya da Windows'un yazdırma penceresiyle yazıcıya
/// gönderilebilir. Pencere Kapat düğmesiyle kapanır.
/// </summary>
public partial class PluginPrintWindow : Window
{
    private readonly PluginUiHost _host;
    private readonly string _documentUrl;
    private readonly bool _landscape;
    private readonly string _title;
    private readonly IPluginFileDialogs _dialogs;
    private readonly Action<string> _open;
    /// <summary>
    /// Called each time Print runs, before any dialog opens; false shows a status message instead
    /// of the print dialog.
    /// </summary>
    private readonly Func<bool> _hasPrinter;
    private WebView2? _view;
    /// <summary>
    /// Set only after OpenAsync succeeds. It stays null when browserless rendering is active or
    /// opening fails, and becomes null again after Closed.
    /// </summary>
    private CoreWebView2? _core;

    /// <summary>
    /// Passed to OpenAsync; Start and Pdf_Click store the type name of a caught exception in
    /// LastError.
    /// </summary>
    internal PluginDocumentBrowser.Counters Counters { get; } = new();

    internal PluginPrintWindow(
        PluginUiHost host,
        string documentUrl,
        bool landscape,
        string title,
        IPluginFileDialogs dialogs,
        Action<string> open,
        Func<bool> hasPrinter)
    {
        InitializeComponent();
        _host = host;
        _documentUrl = documentUrl;
        _landscape = landscape;
        _title = title;
        _dialogs = dialogs;
        _open = open;
        _hasPrinter = hasPrinter;

        Title = "Yazdırma önizlemesi";
        Heading.Text = "Yazdırma önizlemesi";
        DocumentName.Text = title;
        PdfButton.Content = "PDF";
        PrintButton.Content = "Yazdır";
        CloseButton.Content = "Kapat";
        AutomationProperties.SetName(PdfButton, "PDF");
        AutomationProperties.SetName(PrintButton, "Yazdır");
        AutomationProperties.SetName(CloseButton, "Kapat");
        ThemeManager.Track(this);

        Loaded += (_, _) => Start();
        Closed += (_, _) =>
        {
            // Clearing both references makes SavePdfAsync, Print and CapturePngForTestsAsync
            // return early once the window has closed.
            _view?.Dispose();
            _view = null;
            _core = null;
        };
    }

    /// <summary>Sayfa yüklendi mi (yüklenmeden PDF üretilmez).</summary>
    internal bool IsReady { get; private set; }

    /// <summary>Durum satırında gösterilen ileti; satır gizliyken null.</summary>
    internal string? StatusText
    {
        // SavePdfAsync and Print collapse the bar when they start, so a message left from an
        // earlier attempt reads as null.
        get => StatusBar.Visibility == Visibility.Visible ? Status.Text : null;
    }

    /// <summary>Yerleşik tarayıcının betik denetimi kapalı mı (kapalıyken sayfadaki betikler hiç çalışmaz).</summary>
    internal bool? ScriptsEnabled => _core?.Settings.IsScriptEnabled;

    /// <summary>Düğme satırı (sınamalar için).</summary>
    internal FrameworkElement ToolbarForTests => Toolbar;

    /// <summary>Önizlemenin görüntüsünü PNG olarak akışa yazar (sınamalar için).</summary>
    internal async Task<bool> CapturePngForTestsAsync(Stream stream)
    {
        if (_core == null)
        {
            return false;
        }
        // Writes into the caller's stream; when no browser exists, nothing is written and the
        // result is false.
        await _core.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, stream);
        return true;
    }

    private async void Start()
    {
        // With browserless rendering, no WebView2 is created, _core stays null and IsReady stays
        // false, so both actions do nothing.
        if (!PluginView.Enabled)
        {
            Placeholder.Text = "Belgenin görünümü bu çizimde gösterilmez (tarayıcısız çizim).";
            return;
        }
        try
        {
            _view = new WebView2 { DefaultBackgroundColor = System.Drawing.Color.White };
            // Index 0 places the browser first among Paper's children, beneath elements such as
            // Placeholder that come after it.
            Paper.Children.Insert(0, _view);
            _core = await PluginDocumentBrowser.OpenAsync(_view, _host, _documentUrl, Counters);
            Placeholder.Visibility = Visibility.Collapsed;
            // A failed load returns before IsReady is set, so this method never enables the
            // buttons.
            if (!await PluginDocumentBrowser.LoadAsync(_core, _documentUrl, CancellationToken.None))
            {
                ShowStatus("PDF kaydedilemedi. Dosya başka bir programda açık olabilir ya da bu klasöre yazma izniniz olmayabilir.");
                return;
            }
            IsReady = true;
            PdfButton.IsEnabled = PrintButton.IsEnabled = true;
        }
        catch (Exception ex)
        {
            // Covers failures from both OpenAsync and LoadAsync: the browser is hidden and the
            // placeholder is shown again.
            Counters.LastError = ex.GetType().Name;
            if (_view != null)
            {
                _view.Visibility = Visibility.Collapsed;
            }
            Placeholder.Text = "Uygulamanın sayfası için Microsoft Edge WebView2 gerekir; bu bilgisayarda bulunamadı.";
            Placeholder.Visibility = Visibility.Visible;
        }
    }

    private void ShowStatus(string text)
    {
        Status.Text = text;
        StatusBar.Visibility = Visibility.Visible;
    }

    internal async Task SavePdfAsync()
    {
        if (_core == null || !IsReady)
        {
            return;
        }
        // Hides any earlier message, so the status bar reflects only this attempt.
        StatusBar.Visibility = Visibility.Collapsed;
        var path = await _dialogs.PickFileToSaveAsync(
            _host.PluginId, 0, "pdf", PluginDocumentBrowser.PdfName(_title), CancellationToken.None);
        // A null path means the dialog was cancelled; no message is shown.
        if (path == null)
        {
            return;
        }
        // The extension check is case-insensitive, so "report.PDF" passes and "report.txt" fails.
        // _core is checked again because the window may have closed while the dialog was awaited.
        if (!string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase)
            || _core == null)
        {
            ShowStatus("PDF kaydedilemedi. Dosya başka bir programda açık olabilir ya da bu klasöre yazma izniniz olmayabilir.");
            return;
        }
        var pdf = await PluginDocumentBrowser.PdfAsync(_core, _landscape);
        // A missing PDF and a failed write produce the same message; only a written file is passed
        // to _open.
        if (pdf == null || !PluginDocumentBrowser.Write(path, pdf))
        {
            ShowStatus("PDF kaydedilemedi. Dosya başka bir programda açık olabilir ya da bu klasöre yazma izniniz olmayabilir.");
            return;
        }
        _open(path);
    }

    internal void Print()
    {
        if (_core == null || !IsReady)
        {
            return;
        }
        StatusBar.Visibility = Visibility.Collapsed;
        if (!_hasPrinter())
        {
            ShowStatus("Bu bilgisayarda tanımlı yazıcı yok.");
            return;
        }
        try
        {
            _core.ShowPrintUI(CoreWebView2PrintDialogKind.System);
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException or NotImplementedException)
        {
            // Only the three listed exception types are turned into this message; any other
            // exception leaves Print.
            ShowStatus("Belge yazıcıya gönderilemedi. Yazıcının açık ve bağlı olduğunu denetleyip tekrar deneyin.");
        }
    }

    private async void Pdf_Click(object sender, RoutedEventArgs e)
    {
        // SavePdfAsync is awaited inside try, so an exception it throws is recorded and shown
        // instead of escaping this async void handler.
        try
        {
            await SavePdfAsync();
        }
        catch (Exception ex)
        {
            Counters.LastError = ex.GetType().Name;
            ShowStatus("PDF kaydedilemedi. Dosya başka bir programda açık olabilir ya da bu klasöre yazma izniniz olmayabilir.");
        }
    }

    private void Print_Click(object sender, RoutedEventArgs e) => Print();

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
