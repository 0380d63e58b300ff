using System.ComponentModel;
using System.Drawing.Printing;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using BraviVo.Core.Plugins;
using BraviVo.Presentation.Plugins;

namespace BraviVo.Desktop.Plugins;

/// <summary>A document surface isolated from every working document and from other plugins.</summary>

internal static class PluginDocumentBrowser
{
    /// <summary>The navigation timeout; settable so tests need not wait it out.</summary>

    internal static TimeSpan LoadWait { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Fields rather than properties, so the event handlers can increment them in place.
    /// </summary>
    public sealed class Counters
    {
        public int Blocked;
        public int CancelledNavigations;
        public int CancelledWindows;
        public string? LastError;
    }

    public static async Task<CoreWebView2> OpenAsync(WebView2 view, PluginUiHost host,
        string documentUrl, Counters counters)
    {
        var environment = await PluginView.Environment();
        var options = environment.CreateCoreWebView2ControllerOptions();
        // One profile per plugin keeps cookies and storage apart from other plugins.
        options.ProfileName = "eklenti-" + host.PluginId;
        // Without persistent storage the profile is private, so nothing survives closing the view.
        options.IsInPrivateModeEnabled = !host.PersistentStorage;
        await view.EnsureCoreWebView2Async(environment, options);

        var core = view.CoreWebView2;
        var settings = core.Settings;
        settings.IsScriptEnabled = false;
        settings.IsWebMessageEnabled = false;
        settings.AreHostObjectsAllowed = false;
        settings.AreDefaultScriptDialogsEnabled = false;
        settings.AreDefaultContextMenusEnabled = false;
        settings.AreDevToolsEnabled = false;
        settings.IsStatusBarEnabled = false;
        settings.AreBrowserAcceleratorKeysEnabled = false;
        settings.IsPasswordAutosaveEnabled = false;
        settings.IsGeneralAutofillEnabled = false;
        settings.IsSwipeNavigationEnabled = false;
        settings.IsBuiltInErrorPageEnabled = false;

        // Every request of every kind goes through the plugin host; nothing is loaded from the
        // network directly.
        core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += (_, e) =>
            PluginView.Answer(environment, e, host.PluginId,
                request => host.HandleDocumentAsync(request, CancellationToken.None),
                () => counters.Blocked++,
                error => counters.LastError = error);

        // The first, and only, navigation is the exact manifest start page. Every
        // later attempt is cancelled, whether it comes from a link, a redirect, a
        // frame, or a script: a document has no navigation path at all.
        var first = true;
        core.NavigationStarting += (_, e) =>
        {
            // Only an exact string match is accepted, so even a differently encoded form of the
            // start URL is cancelled.
            if (first && e.Uri == documentUrl)
            {
                first = false;
                return;
            }
            e.Cancel = true;
            counters.CancelledNavigations++;
        };
        core.FrameNavigationStarting += (_, e) =>
        {
            e.Cancel = true;
            counters.CancelledNavigations++;
        };
        core.NewWindowRequested += (_, e) =>
        {
            e.Handled = true;
            counters.CancelledWindows++;
        };
        core.DownloadStarting += (_, e) =>
        {
            e.Cancel = true;
            e.Handled = true;
        };

        // A document has no permission of any kind (§4). A request the runtime
        // did not decline by itself is denied here.
        core.PermissionRequested += (_, e) =>
        {
            e.State = CoreWebView2PermissionState.Deny;
            e.Handled = true;
        };

        return core;
    }

    public static async Task<bool> LoadAsync(CoreWebView2 core, string documentUrl, CancellationToken ct)
    {
        // Continuations run asynchronously so the awaiting code does not resume inside the
        // WebView2 event callback.
        var loaded = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        EventHandler<CoreWebView2NavigationCompletedEventArgs> handler = (_, e) =>
            loaded.TrySetResult(e.IsSuccess && e.HttpStatusCode is 0 or 200);
        core.NavigationCompleted += handler;
        try
        {
            core.Navigate(documentUrl);
            // Cancelling the token ends the delay early, which counts as a failed load rather than
            // throwing.
            var finished = await Task.WhenAny(loaded.Task, Task.Delay(LoadWait, ct));
            // A timeout or cancellation returns false even if navigation completes later; the
            // handler is removed in finally so late events do nothing.
            return finished == loaded.Task && await loaded.Task;
        }
        finally
        {
            core.NavigationCompleted -= handler;
        }
    }

    /// <summary>A4 print settings with small margins and backgrounds.</summary>
    public static CoreWebView2PrintSettings Settings(CoreWebView2Environment environment,
        bool landscape)
    {
        var settings = environment.CreatePrintSettings();
        settings.ShouldPrintBackgrounds = true;
        settings.ShouldPrintHeaderAndFooter = false;
        // A4 in inches: 210 by 297 millimetres is 8.27 by 11.69.
        settings.PageWidth = 8.27;
        settings.PageHeight = 11.69;
        settings.MarginTop = settings.MarginBottom = settings.MarginLeft = settings.MarginRight = 0.4;
        settings.Orientation = landscape
            ? CoreWebView2PrintOrientation.Landscape
            : CoreWebView2PrintOrientation.Portrait;
        return settings;
    }

    /// <summary>PDF bytes, or null. Printing fails soft: the file remains retrievable.</summary>
    public static async Task<byte[]?> PdfAsync(CoreWebView2 core, bool landscape)
    {
        try
        {
            await using var stream = await core.PrintToPdfStreamAsync(Settings(core.Environment, landscape));
            if (stream is null) return null;
            await using var copy = new MemoryStream();
            await stream.CopyToAsync(copy);
            // An empty stream is treated the same as no PDF.
            return copy.Length > 0 ? copy.ToArray() : null;
        }
        catch (Exception ex) when (ex is InvalidOperationException or COMException
            or IOException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Writes the PDF to <paramref name="path"/> atomically: a temporary file is
    /// written beside it and then moved over it, so a torn write never comes out
    /// as work.
    /// </summary>
    public static bool Write(string path, byte[] pdf)
    {
        // Four random bytes give eight hex characters, so parallel saves to the same path do not
        // share a temporary file.
        var temp = path + "." + Convert.ToHexString(RandomNumberGenerator.GetBytes(4)) + ".gecici";
        try
        {
            File.WriteAllBytes(temp, pdf);
            File.Move(temp, path, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The temporary file is removed on failure so a partial write is not left beside the
            // target.
            try { File.Delete(temp); }
            catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { }
            return false;
        }
    }

    /// <summary>Opens the file with its registered handler; failures are swallowed.</summary>
    public static void OpenWithShell(string path)
    {
        try
        {
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException
            or FileNotFoundException)
        {
            // "Open" is never a gate: the verified file is already saved.
        }
    }

    /// <summary>True only when a printer is installed; "no printer" is never a failure.</summary>
    public static bool HasPrinter()
    {
        try { return PrinterSettings.InstalledPrinters.Count > 0; }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            // The spooler may be stopped; no printer then, and printing stays optional.
            return false;
        }
    }

    /// <summary>A Windows file name: no path parts, no reserved characters, no trailing dot.</summary>
    public static string PdfName(string title)
    {
        // Control and reserved characters become hyphens; trailing dots are removed because
        // Windows drops them from file names.
        var name = new string(title.Select(c => char.IsControl(c) || "<>:\"/\\|?*".Contains(c) ? '-' : c)
            .ToArray()).Trim().TrimEnd('.');
        // Names are cut to 96 characters, then trailing spaces removed again, so the ".pdf" suffix
        // never follows a space.
        if (name.Length > 96) name = name[..96].TrimEnd();
        var file = name + ".pdf";
        // A name the shared check rejects, for example an empty result, falls back to a fixed
        // name.
        return PluginFileNames.IsSafe(file, ["pdf"]) ? file : "belge.pdf";
    }
}
