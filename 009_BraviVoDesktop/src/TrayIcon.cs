using System;
using System.IO;
using System.Windows;
using System.Windows.Forms;
using Drawing = System.Drawing;

namespace BraviVo.Desktop;

/// <summary>
/// Close-to-tray: the window may close while this icon stays. Single-click reopens; the menu's
/// "Kapat" quits.
/// </summary>
internal sealed class TrayIcon : IDisposable
{
    private readonly NotifyIcon _icon;
    private readonly Drawing.Icon _image;
    private readonly ContextMenuStrip _menu;
    /// <summary>Runs when the visible balloon is clicked.</summary>
    private Action _noticeClick;

    // --- Sync section ("Eşitlemeyi aç" etc.) — added by AddSyncLines ---
    private ToolStripMenuItem _syncInfo, _syncOpen;

    public TrayIcon(Action open, Action report, Action exit)
    {
        // A missing asset must FAIL here, not go dark later as an invisible tray icon.
        using var stream = (System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/CalvaviaPusula;component/Assets/Icon/uygulama.ico"))
                           ?? throw new InvalidOperationException("TRAY_ICON_MISSING")).Stream;
        _image = new Drawing.Icon(stream, SystemInformation.SmallIconSize);

        _menu = new ContextMenuStrip();
        var show = new ToolStripMenuItem("SelsaNo'yı aç");
        show.Font = new Drawing.Font(show.Font, Drawing.FontStyle.Bold);
        show.Click += (_, _) => open();
        var bug = new ToolStripMenuItem("Sorun bildir");
        bug.Click += (_, _) => report();
        var quit = new ToolStripMenuItem("Kapat");
        quit.Click += (_, _) => exit();
        _menu.Items.AddRange(new ToolStripItem[] { show, bug, new ToolStripSeparator(), quit });

        _icon = new NotifyIcon { Icon = _image, Text = "SelsaNo", ContextMenuStrip = _menu, Visible = true };
        _icon.BalloonTipClicked += (_, _) => _noticeClick?.Invoke();
        // One-shot: a new message must not be hijacked by a previous message's click.
        _icon.BalloonTipClosed += (_, _) => _noticeClick = null;
        _icon.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) open(); };
    }

    public void ShowNotice(string title, string text) => ShowNotice(title, text, onClick: null);

    public void ShowNotice(string title, string text, Action onClick) => ShowNotice(title, text, onClick, ToolTipIcon.Info);

    public void ShowNotice(string title, string text, Action onClick, ToolTipIcon icon)
    {
        // Each notice replaces the pending click action, and a null onClick clears it.
        _noticeClick = onClick;
        _icon.ShowBalloonTip(6000, title, text, icon);
    }

    public void AddSyncLines(Action open)
    {
        // Runs once: a second call keeps the first open action and adds no duplicate lines.
        if (_syncInfo is not null)
            return;
        _syncInfo = new ToolStripMenuItem { Enabled = false };
        _syncOpen = new ToolStripMenuItem("Eşitlemeyi aç");
        _syncOpen.Click += (_, _) => open();
        // With the original four items, at is 2, so the new lines land before the separator and
        // Kapat stay last. Max(0, …) guards a shorter menu.
        var at = Math.Max(0, _menu.Items.Count - 2);           // before the Kapat separator
        _menu.Items.Insert(at, new ToolStripSeparator());
        _menu.Items.Insert(at + 1, _syncInfo);
        _menu.Items.Insert(at + 2, _syncOpen);
    }

    public void SetSync(string line, string tooltip)
    {
        // The tooltip is still updated when the sync lines were never added.
        if (_syncInfo is not null)
            _syncInfo.Text = line;
        var text = tooltip == null ? "SelsaNo" : "SelsaNo · " + tooltip;
        // Example: a 70-character "SelsaNo · …" string is cut to its first 63 characters.
        _icon.Text = text.Length <= 63 ? text : text[..63]; // ≤ 63 — the classic Win32 tray tooltip limit
    }

    public void Dispose()
    {
        // Hiding the icon before disposing removes it from the tray at once.
        _icon.Visible = false;
        _icon.Dispose();
        _menu.Dispose();
        _image.Dispose();
    }
}
