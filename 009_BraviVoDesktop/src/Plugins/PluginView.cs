using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using BraviVo.Core;
using BraviVo.Presentation.Plugins;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace BraviVo.Desktop.Plugins;

/// <summary>
/// The view behind one plugin page. It loads the plugin's own address,
/// answers every request through the plugin's host, and treats a
/// navigation that leaves the plugin's own addresses as an outside link.
/// </summary>
public sealed class PluginView : Grid
{
    private const string ViewStopped = "EKLENTI_GORUNUM_DURDU";

    /// <summary>True if the plugin-page views should use the browser.</summary>
    public static bool Enabled { get; set; } = true;

    /// <summary>How long AnswersAsync waits for a page whose renderer
    /// may have stopped reacting.</summary>
    private static readonly TimeSpan AnswerWait = TimeSpan.FromSeconds(2);

    /// <summary>The shared WebView2 environment, created on first use.
    /// One environment serves every plugin, each with its own profile.
    /// It writes its files under the per-user data folder.</summary>
    private static Task<global::Microsoft.Web.WebView2.Core.CoreWebView2Environment>? _environment;

    /// <summary>The environment that _environment produced; exit events
    /// from any other environment are ignored.</summary>
    private static global::Microsoft.Web.WebView2.Core.CoreWebView2Environment? _liveEnvironment;

    /// <summary>The timer that runs while the browser process is
    /// expected to exit. When it ticks, the environment is forgotten.</summary>
    private static System.Windows.Threading.DispatcherTimer? _browserGoing;

    private PluginUiHost _host;
    private readonly TextBlock _placeholder;
    private WebView2? _view;
    private Task? _init;
    private bool _closed;
    private string _address;
    private bool _focusWanted;
    private Task<string>? _question;

    public static bool BrowserGoing => _browserGoing is not null;

    internal static TimeSpan EnvironmentWait { get; set; } =
        TimeSpan.FromSeconds(15);

    internal static Task<global::Microsoft.Web.WebView2.Core.CoreWebView2Environment> Environment()
        => _environment ??= CreateEnvironment();

    /// <summary>Where WebView2 writes its cache, cookie store, sessions
    /// and the plugin storage. An environment variable takes priority.</summary>
    internal static string DataFolder
    {
        get
        {
            string? overridden = System.Environment.GetEnvironmentVariable(
                "BRAVIVO_WEBVIEW2_EKLENTI_KLASOR");
            // An empty variable counts as unset.
            return string.IsNullOrEmpty(overridden)
                ? AppIdentity.DataPath("WebView2-eklenti")
                : overridden;
        }
    }

    /// <summary>Plugin-page environment construction: the single custom
    /// scheme and its options. The browser gets no usable network: a
    /// plugin page is local content.</summary>
    internal static async Task<global::Microsoft.Web.WebView2.Core.CoreWebView2Environment>
        CreateEnvironment()
    {
        string folder = DataFolder;
        var schemes = new global::Microsoft.Web.WebView2.Core.CoreWebView2CustomSchemeRegistration(
            "pusula-eklenti")
        {
            TreatAsSecure = true,
            HasAuthorityComponent = true,
        };
        var options = new global::Microsoft.Web.WebView2.Core.CoreWebView2EnvironmentOptions(
            null, null, null, false,
            new List<global::Microsoft.Web.WebView2.Core.CoreWebView2CustomSchemeRegistration> { schemes })
        {
            // No single sign-on with the Windows account.
            AllowSingleSignOnUsingOSPrimaryAccount = false,
            // No browser extensions.
            AreBrowserExtensionsEnabled = false,
            // WebRTC may not use direct UDP, every request goes to a
            // closed local proxy port, and no host name resolves.
            AdditionalBrowserArguments =
                "--webrtc-ip-handling-policy=disable_non_proxied_udp "
                + "--proxy-server=http://127.0.0.1:9 "
                + "--proxy-bypass-list=<-loopback> "
                + "--host-resolver-rules=\"MAP * ~NOTFOUND\"",
        };
        var environment = await global::Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(
            null, folder, options);
        _liveEnvironment = environment;
        environment.BrowserProcessExited += (_, _) => OnBrowserExited(environment);
        return environment;
    }

    /// <summary>Starts waiting for the browser process to exit; if it
    /// has not reported its exit when the wait ends, the environment is
    /// forgotten anyway.</summary>
    internal static void ExpectBrowserExit()
    {
        // Only one wait runs at a time; a second call leaves the running timer alone.
        if (BrowserGoing)
        {
            return;
        }
        _browserGoing = new System.Windows.Threading.DispatcherTimer { Interval = EnvironmentWait };
        // If the exit event never arrives, the tick still forgets the environment and ends the
        // wait.
        _browserGoing.Tick += (_, _) =>
        {
            ForgetEnvironment();
            EndBrowserWait();
        };
        _browserGoing.Start();
    }

    private static void EndBrowserWait()
    {
        var timer = _browserGoing;
        if (timer is null)
        {
            return;
        }
        timer.Stop();
        // The field is cleared before the event is raised, so a handler can start a new wait.
        _browserGoing = null;
        EnvironmentGone?.Invoke();
    }

    private static void ForgetEnvironment()
    {
        _environment = null;
        _liveEnvironment = null;
    }

    /// <summary>Forgets the environment only if it is the current one.</summary>
    private static void OnBrowserExited(global::Microsoft.Web.WebView2.Core.CoreWebView2Environment environment)
    {
        // After the environment has been forgotten and replaced, a late exit event from the old
        // one must not clear the new one.
        if (!ReferenceEquals(_liveEnvironment, environment))
        {
            return;
        }
        _environment = null;
        _liveEnvironment = null;
        EndBrowserWait();
    }

    /// <summary>Raised when the browser process has gone; the next view
    /// creates a new environment.</summary>
    public static event Action? EnvironmentGone;

    public event Action<string>? ViewFailed;

    public event Action? ViewUnresponsive;

    public PluginView(
        PluginUiHost host,
        string unavailableText,
        string? address = null,
        PluginViewRole role = PluginViewRole.Page)
    {
        _host = host;
        Role = role;
        // An address outside the plugin's own falls back to its start address.
        _address = address is not null && PluginUiPolicy.IsOwn(address, host.PluginId)
            ? address : host.StartUrl;
        UnavailableText = unavailableText;
        _placeholder = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(24),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            MaxWidth = 420,
        };
        _placeholder.SetResourceReference(TextBlock.ForegroundProperty, "Mo.Soluk");
        Children.Add(_placeholder);
        Loaded += (_, _) => Start();
    }

    public string UnavailableText { get; }
    public PluginViewRole Role { get; }

    /// <summary>The host this view belongs to.</summary>
    public PluginUiHost Host => _host;

    /// <summary>The address the view was last sent to. LastAddress holds
    /// the plugin's own address the page showed when the view closed.</summary>
    public string Address => _address;
    public string? LastAddress { get; private set; }

    /// <summary>Connects this view to a newer host for the same plugin
    /// and revision.</summary>
    public void Rebind(PluginUiHost host)
    {
        // Only a host with the same plugin id and revision may replace the current one.
        if (host.PluginId != _host.PluginId || host.Revision != _host.Revision)
        {
            throw new System.InvalidOperationException("EKLENTI_SAYFA_BAGI");
        }
        _host = host;
    }

    /// <summary>Points the view at an address. Only a plugin's own
    /// address is accepted; for a requested move the address is compared
    /// with the live page, so a page already there is not reloaded.</summary>
    public void GoTo(string address, bool requested = false)
    {
        if (!PluginUiPolicy.IsOwn(address, _host.PluginId))
        {
            return;
        }
        // For a requested move the live page address is compared, so an address the page already
        // reached by itself is not loaded again. _address is updated in both cases.
        string current = requested ? (Source ?? _address) : _address;
        _address = address;
        if (address == current)
        {
            return;
        }
        // Before the browser exists only _address changes; Initialise navigates to it.
        _view?.CoreWebView2?.Navigate(address);
    }

    /// <summary>Counts, for action records.</summary>
    public int BlockedRequests { get; private set; }
    public int CancelledNavigations { get; private set; }
    public int CancelledWindows { get; private set; }
    public int CancelledFrames { get; private set; }
    public int CancelledDownloads { get; private set; }
    public int DeniedPermissions { get; private set; }
    public int OpenedLinks { get; private set; }
    public int RefusedLinks { get; private set; }
    public bool IsReady { get; private set; }
    /// <summary>How many times the page was asked to take over the
    /// keyboard.</summary>
    public int FocusRequests { get; private set; }
    /// <summary>Why nothing could be shown, for the person who has to
    /// find out what went wrong.</summary>
    public string? LastError { get; private set; }
    /// <summary>The address the page is at right now.</summary>
    public string? Source => _view?.CoreWebView2?.Source;
    /// <summary>The page's own title.</summary>
    public string? DocumentTitle => _view?.CoreWebView2?.DocumentTitle;

    /// <summary>Whether a script in the page can reach host objects.
    /// It never should.</summary>
    public bool? HostObjectsAllowed =>
        _view?.CoreWebView2?.Settings.AreHostObjectsAllowed;

    /// <summary>Developer tools must be off by policy.</summary>
    public bool? DevToolsEnabled =>
        _view?.CoreWebView2?.Settings.AreDevToolsEnabled;

    /// <summary>The profile the runtime ran in, and whether it was
    /// private.</summary>
    public string? ProfileName => _view?.CoreWebView2?.Profile.ProfileName;
    public bool? InPrivate => _view?.CoreWebView2?.Profile.IsInPrivateModeEnabled;
    internal CoreWebView2PreferredColorScheme? ColorSchemeForTests
        => _view?.CoreWebView2?.Profile.PreferredColorScheme;

    /// <summary>Navigates the page to the given address.</summary>
    internal void TryNavigate(string url) => _view?.CoreWebView2?.Navigate(url);

    /// <summary>Runs a script and returns the browser's answer, which it
    /// reports as text that is itself JSON.</summary>
    internal async Task<string?> EvaluateForTestsAsync(string script)
        => _view?.CoreWebView2 is { } core ? await core.ExecuteScriptAsync(script) : null;

    /// <summary>Clicks the middle of the element with the given id with
    /// real mouse input; false if there is no page or no such element.</summary>
    internal async Task<bool> ClickForTestsAsync(string elementId)
    {
        if (_view?.CoreWebView2 is not { } core)
        {
            return false;
        }
        // The element is scrolled to the centre first, so the point lies inside the visible
        // viewport that the mouse events use.
        string? centre = await core.ExecuteScriptAsync(
            "(function(){var e=document.getElementById(" + JsonSerializer.Serialize(elementId)
                + ");if(!e)return null;e.scrollIntoView({block:'center'});var r=e.getBoundingClientRect();return [r.left+r.width/2,r.top+r.height/2];})()");
        if (centre is null or "null")
        {
            return false;
        }
        // The script returns a JSON array of two numbers, the x and y of the element's centre.
        double[] point = JsonSerializer.Deserialize<double[]>(centre)!;
        foreach (string kind in new[] { "mousePressed", "mouseReleased" })
        {
            await core.CallDevToolsProtocolMethodAsync(
                "Input.dispatchMouseEvent",
                JsonSerializer.Serialize(new
                {
                    type = kind,
                    x = point[0],
                    y = point[1],
                    button = "left",
                    clickCount = 1,
                }));
        }
        return true;
    }

    internal void SetZoomForTests(double factor)
    {
        if (_view is not null)
        {
            _view.ZoomFactor = factor;
        }
    }

    /// <summary>Writes a PNG picture of the page to the given file.</summary>
    internal async Task<bool> CapturePngForTestsAsync(string path)
    {
        if (_view?.CoreWebView2 is not { } core)
        {
            return false;
        }
        await using FileStream file = File.Create(path);
        await core.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, file);
        return true;
    }

    /// <summary>Whether the page answers a trivial script within
    /// AnswerWait. A question still unanswered from an earlier call is
    /// waited on again rather than asked anew.</summary>
    public async Task<bool> AnswersAsync()
    {
        if (_view?.CoreWebView2 is not { } core)
        {
            return false;
        }
        AnswerChecks++;
        try
        {
            // The pending script is kept across calls. If the renderer has hung, the earlier
            // ExecuteScriptAsync never finishes, and asking again would only pile up more
            // unanswered scripts. A timeout leaves _question set; only an answer or a failure
            // clears it.
            Task<string> question = _question ??= core.ExecuteScriptAsync("1");
            if (await Task.WhenAny(question, Task.Delay(AnswerWait)) != question)
            {
                return false;
            }
            _question = null;
            // ExecuteScriptAsync returns its result as JSON text, so the number 1 comes back as
            // the string "1".
            return await question == "1";
        }
        catch (Exception error) when (error is InvalidOperationException or COMException)
        {
            _question = null;
            return false;
        }
    }

    /// <summary>Whether the page's browser is suspended.</summary>
    internal bool IsSuspended
    {
        get
        {
            try { return _view?.CoreWebView2?.IsSuspended ?? false; }
            catch (Exception error) when (error is InvalidOperationException or COMException) { return false; }
        }
    }

    /// <summary>Suspends a hidden page's browser; false when it can't be suspended now.</summary>
    internal async Task<bool> TrySuspendAsync()
    {
        try { return _view?.CoreWebView2 is { } core && await core.TrySuspendAsync(); }
        catch (Exception error) when (error is InvalidOperationException or COMException) { return false; }
    }

    /// <summary>How often AnswersAsync has asked the page.</summary>
    internal int AnswerChecks { get; private set; }

    /// <summary>The page's own browser object, for the record.</summary>
    internal global::Microsoft.Web.WebView2.Core.CoreWebView2? CoreForTests => _view?.CoreWebView2;

    internal void ResumeForTests() => _view?.CoreWebView2?.Resume();

    /// <summary>Raises the unresponsive event without making the page
    /// hang.</summary>
    internal void RaiseUnresponsiveForTests() => ViewUnresponsive?.Invoke();

    /// <summary>Stops the browser process the way a crash would.</summary>
    internal void KillBrowserForTests()
    {
        var core = _view?.CoreWebView2;
        if (core is null) return;
        using System.Diagnostics.Process process = System.Diagnostics.Process.GetProcessById((int)core.BrowserProcessId);
        process.Kill();
    }

    /// <summary>Shows the page, creating the runtime once. A failure
    /// only ever shows an honest message; it never takes the shell
    /// down.</summary>
    private async void Start()
    {
        if (_closed || !IsLoaded)
        {
            return;
        }
        if (!Enabled)
        {
            _placeholder.Text = "Eklenti sayfası bu çizimde gösterilmez (tarayıcısız çizim).";
            return;
        }
        try
        {
            // The initialisation runs at most once per view, so a second Loaded event (for example
            // after re-parenting) does not create a second browser. A faulted _init stays cached,
            // so this view shows the message again on every later load.
            _init ??= Initialise();
            await _init.ConfigureAwait(true);
        }
        catch (Exception error)
        {
            // A failed environment is forgotten so that a later load
            // tries again.
            _environment = _environment is { IsFaulted: true } ? null : _environment;
            LastError = error.GetType().Name + ": " + error.Message;
            if (_view is not null)
            {
                _view.Visibility = Visibility.Collapsed;
            }
            _placeholder.Text = UnavailableText;
            _placeholder.Visibility = Visibility.Visible;
        }
    }

    private async Task Initialise()
    {
        var environment = await Environment();
        // Close may have run while the environment was being created; no browser is made then.
        if (_closed)
        {
            return;
        }
        var options = environment.CreateCoreWebView2ControllerOptions();
        // Each plugin gets its own profile name, keeping its storage apart from other plugins.
        options.ProfileName = "eklenti-" + _host.PluginId;
        // Without persistent storage the profile is private, and nothing it stores outlives the
        // browser.
        options.IsInPrivateModeEnabled = !_host.PersistentStorage;
        _view = new WebView2 { DefaultBackgroundColor = System.Drawing.Color.Transparent };
        // The browser goes beneath the placeholder in the Grid's order, so the placeholder stays
        // on top until it is collapsed just before the first navigation.
        Children.Insert(0, _view);
        await _view.EnsureCoreWebView2Async(environment, options);
        // Close may have run while the controller was being created; the view is already disposed,
        // so nothing else may touch it.
        if (_closed)
        {
            return;
        }
        var core = _view.CoreWebView2;
        var settings = core.Settings;
        settings.IsScriptEnabled = true;
        settings.IsWebMessageEnabled = true;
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
        ApplyTheme(core);
        // Every request of every kind, including those for the plugin's own scheme, passes through
        // Answer.
        core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
        Func<PluginUiRequest, Task<PluginUiResponse>> handle = Role == PluginViewRole.Document
            ? request => _host.HandleDocumentAsync(request, CancellationToken.None)
            : request => _host.HandleAsync(request, CancellationToken.None);
        // The handler reads _host when each request arrives, so a Rebind takes effect for later
        // requests.
        core.WebResourceRequested += (_, e) => Answer(environment, e, _host.PluginId,
            handle,
            () => BlockedRequests++,
            error => LastError = error);
        core.NavigationStarting += (_, e) =>
        {
            if (_host.IsNavigationAllowed(e.Uri))
            {
                return;
            }
            e.Cancel = true;
            CancelledNavigations++;
            ExternalLink(e.Uri, e.IsUserInitiated);
        };
        core.FrameNavigationStarting += (_, e) =>
        {
            // Every frame navigation is cancelled, so a page can never show anything in a frame.
            e.Cancel = true;
            CancelledFrames++;
        };
        core.NewWindowRequested += (_, e) =>
        {
            e.Handled = true;
            CancelledWindows++;
            ExternalLink(e.Uri, e.IsUserInitiated);
        };
        core.LaunchingExternalUriScheme += (_, e) => e.Cancel = true;
        core.DownloadStarting += (_, e) =>
        {
            e.Cancel = true;
            // Setting Handled along with Cancel keeps the browser's own download UI from
            // appearing.
            e.Handled = true;
            CancelledDownloads++;
        };
        core.PermissionRequested += (_, e) =>
        {
            e.State = CoreWebView2PermissionState.Deny;
            e.Handled = true;
            DeniedPermissions++;
        };

        if (Role == PluginViewRole.Page)
        {
            // Only a Page view takes part in the message bridge; a Document view has no messaging.
            core.WebMessageReceived += (_, e) =>
            {
                string? message;
                try
                {
                    message = e.WebMessageAsJson;
                }
                catch (ArgumentException)
                {
                    // A message that cannot be read as JSON reaches the bridge as null.
                    message = null;
                }
                string? reply = _host.Bridge.Handle(message, e.Source, true);
                if (reply is not null)
                {
                    core.PostWebMessageAsJson(reply);
                }
            };
            core.SourceChanged += (_, e) =>
            {
                if (e.IsNewDocument)
                {
                    // A new document resets the bridge, so state from the previous page does not
                    // carry over.
                    _host.Bridge.NewDocument();
                }
            };
        }
        core.NavigationCompleted += (_, _) => IsReady = true;
        core.ProcessFailed += (_, e) => OnProcessFailed(environment, e);

        _placeholder.Visibility = Visibility.Collapsed;
        core.Navigate(_address);
        if (_focusWanted)
        {
            FocusBrowser();
        }
    }

    private void ExternalLink(string uri, bool userInitiated)
    {
        // OpenExternal returns null when the link was opened; anything else counts as refused.
        if (_host.Bridge.OpenExternal(uri, userInitiated) is null) OpenedLinks++;
        else RefusedLinks++;
    }
    private void OnProcessFailed(global::Microsoft.Web.WebView2.Core.CoreWebView2Environment environment,
        global::Microsoft.Web.WebView2.Core.CoreWebView2ProcessFailedEventArgs e)
    {
        if (_closed)
        {
            return;
        }
        // Every failure kind is noted with the host, including the ones ignored below.
        _host.Note(e.ProcessFailedKind.ToString());
        switch (e.ProcessFailedKind)
        {
            case CoreWebView2ProcessFailedKind.BrowserProcessExited:
                // Only a failure of the current environment starts a wait; failures from an older
                // one just report the stopped view.
                if (ReferenceEquals(_liveEnvironment, environment))
                {
                    ExpectBrowserExit();
                }
                ViewFailed?.Invoke(ViewStopped);
                break;
            case CoreWebView2ProcessFailedKind.RenderProcessUnresponsive:
                ViewUnresponsive?.Invoke();
                break;
            case CoreWebView2ProcessFailedKind.RenderProcessExited:
                ViewFailed?.Invoke(ViewStopped);
                break;
            default:
                break;
        }
    }

    /// <summary>Moves the keyboard onto the page. A request made before
    /// the browser exists is remembered and acted on once it does.</summary>
    public void FocusPage()
    {
        FocusRequests++;
        _focusWanted = true;
        if (_view?.CoreWebView2 is not null)
        {
            FocusBrowser();
        }
    }

    private void FocusBrowser()
    {
        _focusWanted = false;
        // The wish is cleared even when the view is hidden, so a focus request made while it was
        // hidden is dropped.
        if (IsVisible)
        {
            _view?.Focus();
        }
    }

    /// <summary>Answers one request from the page through the host's
    /// handler; the request is deferred until the answer is in. A
    /// failure here must become a refusal, never a request that never
    /// completes.</summary>
    internal static async void Answer(
        global::Microsoft.Web.WebView2.Core.CoreWebView2Environment environment,
        global::Microsoft.Web.WebView2.Core.CoreWebView2WebResourceRequestedEventArgs e,
        string pluginId, Func<PluginUiRequest, Task<PluginUiResponse>> handle,
        Action blocked, Action<string> failed)
    {
        global::Microsoft.Web.WebView2.Core.CoreWebView2Deferral? deferral = null;
        try
        {
            var raw = e.Request;
            if (!PluginUiPolicy.IsOwn(raw.Uri, pluginId))
            {
                e.Response = environment.CreateWebResourceResponse(null, 403, "Forbidden", "");
                blocked();
                return;
            }
            var headers = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var header in raw.Headers)
            {
                headers[header.Key] = header.Value;
            }
            // The body is read synchronously, before the deferral is taken, while the event
            // handler still has control.
            var (body, tooLarge) = ReadBody(raw.Content);
            // The deferral is taken only after the synchronous checks. The 403 path above sets its
            // response without one. Whatever happens after this line, the finally block completes
            // the deferral, so the page's request always ends.
            deferral = e.GetDeferral();
            var response = await handle(new PluginUiRequest(raw.Method, raw.Uri, headers, body, tooLarge));
            // A refusal from the host's own handler is counted as a blocked request, the same as
            // an address refused by policy.
            if (response.Status == 403)
            {
                blocked();
            }
            e.Response = environment.CreateWebResourceResponse(
                new MemoryStream(response.Body, writable: false),
                response.Status, response.Reason, response.HeaderBlock);
        }
        catch (Exception error)
        {
            // Only the exception's type name is recorded, never its message.
            failed(error.GetType().Name);
            // A refusal still carries the strict content policy.
            try
            {
                string headerBlock = "Content-Security-Policy: default-src 'none'; script-src 'self'; style-src 'self'; img-src 'self' data:; font-src 'self'; connect-src 'self'; media-src 'none'; object-src 'none'; frame-src 'none'; worker-src 'none'; manifest-src 'none'; base-uri 'none'; form-action 'none'; frame-ancestors 'none'";
                e.Response = environment.CreateWebResourceResponse(
                    null, 500, "Internal Server Error", headerBlock);
            }
            catch (Exception) { }
        }
        finally
        {
            deferral?.Complete();
        }
    }

    /// <summary>Reads one request body, bounded: a body larger than the
    /// limit comes back empty and marked as too large.</summary>
    private static (byte[] Body, bool TooLarge) ReadBody(Stream? content)
    {
        if (content is null)
        {
            // A request without content is an empty body, not a too-large one.
            return ([], false);
        }
        using var memory = new MemoryStream();
        byte[] buffer = new byte[65536];
        int read;
        while ((read = content.Read(buffer, 0, buffer.Length)) > 0)
        {
            // The limit is 8388608 bytes (8 MiB). A body of exactly that size is accepted. One
            // byte more fails on the read that crosses the limit, and everything read so far is
            // thrown away.
            if (memory.Length + read > 8388608)
            {
                return ([], true);
            }
            memory.Write(buffer, 0, read);
        }
        return (memory.ToArray(), false);
    }

    /// <summary>The page follows the shell's light or dark preference
    /// and is told about the new theme through the bridge.</summary>
    public void ThemeChanged()
    {
        if (_view?.CoreWebView2 is not { } core)
        {
            return;
        }
        ApplyTheme(core);
        try
        {
            core.PostWebMessageAsJson(_host.Bridge.ThemeEvent(_host.Theme));
        }
        catch (InvalidOperationException)
        {
        }
        catch (COMException)
        {
        }
    }
    private void ApplyTheme(global::Microsoft.Web.WebView2.Core.CoreWebView2 core)
    {
        var profile = core.Profile;
        // Any theme other than the two known ones follows the system setting.
        profile.PreferredColorScheme = _host.Theme switch
        {
            "acik" => CoreWebView2PreferredColorScheme.Light,
            "koyu" => CoreWebView2PreferredColorScheme.Dark,
            _ => CoreWebView2PreferredColorScheme.Auto,
        };
    }

    /// <summary>Shuts the page down, keeping the plugin address it last
    /// showed in LastAddress.</summary>
    public void Close()
    {
        if (_closed)
        {
            return;
        }
        _closed = true;
        // The address must be read before the browser is disposed below.
        LastAddress = ReadAddress();
        if (Role == PluginViewRole.Page)
        {
            _host.Bridge.Close();
        }
        if (_view is not null)
        {
            Children.Remove(_view);
            _view.Dispose();
            _view = null;
        }
    }
    private string? ReadAddress()
    {
        try
        {
            string? address = _view?.CoreWebView2?.Source;
            // Only an address belonging to the plugin is kept; anything else becomes null.
            return address is not null && PluginUiPolicy.IsOwn(address, _host.PluginId) ? address : null;
        }
        catch (Exception error) when (error is InvalidOperationException or COMException)
        {
            return null;
        }
    }

}
