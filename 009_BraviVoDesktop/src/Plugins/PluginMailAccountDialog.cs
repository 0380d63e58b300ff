/*
 * Edits the one mail account held by an IMailAccountStore. The constructor fills the form from the
 * saved account. When no account is saved, it uses the pending account the store offers instead.
 * Choosing a provider fills the host, port and security fields. Read turns the form into a
 * validated MailAccount candidate, and PasswordFor decides which password may go with that
 * candidate. Saving and test sending both run these two steps in that order before they touch the
 * store or the sender. The _busy flag stops another save or test while a test send is being
 * awaited.
 */
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using BraviVo.Core.Plugins;
using BraviVo.Presentation;
using BraviVo.Presentation.Plugins;

namespace BraviVo.Desktop.Plugins;

/// <summary>
/// E-posta hesabı. Sağlayıcı seçilir; SSL/STARTTLS ve kapı sağlayıcıdan kendiliğinden gelir.
/// Kullanıcı adı gönderen adresidir. Şifre uygulama şifresidir.
/// <para>
/// Deneme gönderimi hesabı kaydetmez.
/// </para>
/// </summary>
public partial class PluginMailAccountDialog : Window
{
    private readonly IMailAccountStore _store;
    private readonly IPluginMailSender _sender;
    /// <summary>
    /// Builds the test message for an account; TestAsync replaces its recipients with the sender's
    /// own address.
    /// </summary>
    private readonly Func<MailAccount, MailMessageRequest> _testMessage;
    private readonly MailAccount? _existing;
    /// <summary>
    /// Set only when no account is saved; it marks the later save as taking over the pending
    /// account.
    /// </summary>
    private readonly MailAccount? _pending;
    /// <summary>
    /// True only while TestAsync awaits the sender.
    /// </summary>
    private bool _busy;

    /// <summary>Hesap kaydedildiyse true.</summary>
    public bool Saved { get; private set; }

    /// <summary>
    /// Görünür durum mesajı; gizliyse null.
    /// </summary>
    internal string? StatusText => Status.Visibility == Visibility.Visible ? Status.Text : null;

    /// <summary>
    /// Sayfayı tarayıcıda açar; testte tarayıcı açılmasın diye başka bir eylemle değiştirilebilir.
    /// </summary>
    internal Action<string> OpenPage { get; init; } = url =>
    {
        try
        {
            // The using disposes the process handle at once. A null result from Process.Start is
            // harmless here.
            using var _ = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
        }
    };

    public PluginMailAccountDialog(IMailAccountStore store, IPluginMailSender sender,
        Func<MailAccount, MailMessageRequest> testMessage)
    {
        InitializeComponent();
        _store = store;
        _sender = sender;
        _testMessage = testMessage;
        Title = "E-posta hesabı";
        Heading.Text = "E-posta hesabı";
        Note.Text = "Bu hesap Pusula'daki bütün uygulamalar için kullanılır. Uygulamalar şifreyi göremez.";
        Label(ProviderLabel, Provider, "Sağlayıcı");
        Label(SenderLabel, Sender, "Gönderen e-posta adresi");
        Label(SenderNameLabel, SenderName, "Gönderen adı");
        Label(PasswordLabel, Password, "Uygulama şifresi");
        Label(HostLabel, Host, "Sunucu");
        Label(PortLabel, Port, "Kapı");
        Label(SecurityLabel, Security, "Güvenlik");
        UserNote.Text = "Kullanıcı adı gönderen adresidir.";
        AdvancedButton.Content = "Gelişmiş";
        AppPasswordLink.Content = "Uygulama şifresi oluştur ↗";
        TestButton.Content = "Deneme gönder";
        SaveButton.Content = "Kaydet";
        CancelButton.Content = "Vazgeç";
        Security.ItemsSource = new[] { "SSL", "STARTTLS" };
        Provider.ItemsSource = MailProviders.All;

        _existing = store.Account;
        // A pending account is ignored whenever a saved account exists, so the two are never both
        // set.
        _pending = _existing is null ? store.Pending : null;
        var source = _existing ?? _pending;
        if (_pending is not null)
        {
            PendingText.Text = "Eski programdaki e-posta hesabı bulundu, gözden geçirin.";
            PendingNote.Visibility = Visibility.Visible;
        }
        if (source is null)
        {
            Provider.SelectedItem = MailProviders.All[0];
        }
        else
        {
            // The saved host, port and security are written after the provider is selected. This
            // way they replace any provider defaults the selection change fills in.
            Provider.SelectedItem = MailProviders.Find(source.Provider);
            Sender.Text = source.Username;
            SenderName.Text = source.SenderName;
            Host.Text = source.Host;
            Port.Text = source.Port.ToString(CultureInfo.InvariantCulture);
            // Any stored value other than "ssl" shows as STARTTLS, index 1.
            Security.SelectedIndex = source.Security == "ssl" ? 0 : 1;
            // For the "diger" provider the settings come only from the user, so the advanced panel
            // starts open to show them.
            IsAdvancedOpen = MailProviders.Find(source.Provider).Id == "diger";
        }
        PasswordNote.Text = source is null
            ? "Hesabınızın kendi şifresi değil, bu uygulama için üretilen uygulama şifresi gerekir."
            : "Kayıtlı şifre korunur; değiştirmek için yeni şifreyi yazın.";

        // Dar pencerede kaydetme düğmeleri ekranda durmalı: gövde kaydırılır.
        MaxHeight = Math.Max(320, SystemParameters.WorkArea.Height - 40);
        ThemeManager.Track(this);
        // With a saved address, focus goes to the password box. For a pending account or an empty
        // form, it goes to the address so the user reviews it first.
        Loaded += delegate { (_pending is null && Sender.Text.Length > 0 ? Password : (UIElement)Sender).Focus(); };
    }

    private static void Label(Label label, Control target, string text)
    {
        label.Content = text;
        // Gives the target control the same text as an automation name, so assistive tools
        // announce it.
        AutomationProperties.SetName(target, text);
    }

    /// <summary>
    /// Falls back to the "diger" entry when nothing is selected.
    /// </summary>
    private MailProvider SelectedProvider
        => Provider.SelectedItem as MailProvider ?? MailProviders.Find("diger")!;

    /// <summary>Sağlayıcı değişince kapı, güvenlik ve uygulama şifresi bağlantısı değişir.</summary>
    private void Provider_Changed(object sender, SelectionChangedEventArgs e)
    {
        var chosen = SelectedProvider;
        // Known providers overwrite host, port and security even when the advanced panel is open.
        // For "diger" the typed values are kept and the panel is opened so they can be edited.
        if (chosen.Id != "diger")
        {
            // Gelişmiş açıkken de sağlayıcı değiştirince sonuç tutarlı kalsın.
            Host.Text = chosen.Host;
            Port.Text = chosen.Port.ToString(CultureInfo.InvariantCulture);
            Security.SelectedIndex = chosen.Security == "ssl" ? 0 : 1;
        }
        else
        {
            IsAdvancedOpen = true;
        }
        AppPasswordLink.Visibility = chosen.AppPasswordPage is null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Adres alanından çıkınca adresten tanınan sağlayıcı seçilir.</summary>
    private void Sender_LostFocus(object sender, RoutedEventArgs e)
    {
        var recognized = MailProviders.ForAddress(Sender.Text);
        // Switches only when the address matches a known provider that isn't already selected, so
        // an unrecognized address never undoes a manual choice.
        if (recognized.Id != "diger" && recognized.Id != SelectedProvider.Id)
            Provider.SelectedItem = recognized;
    }

    internal bool IsAdvancedOpen
    {
        get => AdvancedPanel.Visibility == Visibility.Visible;
        set
        {
            AdvancedPanel.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            // Reports the panel's open or closed state on the toggle button for assistive tools.
            AutomationProperties.SetItemStatus(AdvancedButton, value ? "açık" : "kapalı");
        }
    }

    private void Advanced_Click(object sender, RoutedEventArgs e) => IsAdvancedOpen = !IsAdvancedOpen;

    private void AppPasswordLink_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedProvider.AppPasswordPage is { } url)
            OpenPage(url);
    }

    /// <summary>
    /// Checks address, host, port range and allowed ports in that order, and returns the first
    /// problem found. Example: 70000 gets the range message, and 8080 passes the range but gets the
    /// list message.
    /// </summary>
    private (MailAccount? Account, string? Problem) Read()
    {
        var from = MailAddressRules.Clean(Sender.Text);
        if (!MailAddressRules.IsValid(from))
            return (null, "Gönderen e-posta adresini yazın.");
        var host = Host.Text.Trim();
        if (host.Length == 0)
            return (null, "Sunucu adını yazın.");
        // NumberStyles.None accepts digits only, so "+587" fails. "0465" parses to 465.
        if (!int.TryParse(Port.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var port)
            || port is < 1 or > 65535)
            return (null, "Kapı 1–65535 arasında bir sayı olmalı.");
        if (!MailAccountRules.Ports.Contains(port))
            return (null, "Kapı 25, 465, 587 ya da 2525 olmalı.");

        var name = MailAddressRules.Clean(SenderName.Text);
        // Example: a 120-character name keeps its first 100 characters, then loses any trailing
        // spaces.
        if (name.Length > 100)
            name = name[..100].TrimEnd();
        var candidate = new MailAccount(
            SelectedProvider.Id,
            host, port,
            Security.SelectedIndex == 0 ? "ssl" : "starttls",
            from, name,
            MailAccountRules.KeptSenderAddress(_existing ?? _pending, from),
            _existing?.Source ?? (_pending is null ? "pusula" : "cetele-goc"));
        return !MailAccountRules.IsValid(candidate)
            ? (null, "Sunucu adını yazın.")
            : (candidate, null);
    }

    /// <summary>
    /// Kayıtlı şifre yeni sunucuya asla gitmez. Şifre aynı endpoint'e gidiyorsa korunur; değiştiyse istenir.
    /// </summary>
    private string? PasswordFor(MailAccount account, out string? problem)
    {
        // A typed password always wins. The stored password is read back only for a saved account
        // whose endpoint is unchanged.
        problem = null;
        if (Password.Password.Length > 0)
            return Password.Password;
        if (_existing is not null && MailAccount.SameEndpoint(_existing, account))
            return _store.Password();
        // A pending account with an unchanged endpoint gets no password and no problem. Save then
        // goes ahead with a null password, while TestAsync still asks for one.
        if (_existing is null && _pending is not null && MailAccount.SameEndpoint(_pending, account))
            problem = null;
        else if (_existing is not null || _pending is not null)
            problem = "Sunucu, kapı ya da kullanıcı adı değişti; kayıtlı şifre yeni sunucuya gönderilmez. Şifreyi yeniden yazın.";
        else
            problem = "Uygulama şifresini yazın.";
        return null;
    }

    private void Show(string text, bool error)
    {
        Status.Text = text;
        // Uses dynamic resource references so the colour follows theme changes.
        Status.SetResourceReference(TextBlock.ForegroundProperty, error ? "Mo.Hata" : "Mo.Metin2");
        Status.Visibility = Visibility.Visible;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Blocks saving while a test send is in progress.
        if (_busy) return;
        var (account, problem) = Read();
        if (account is null)
        {
            Show(problem!, error: true);
            return;
        }
        var password = PasswordFor(account, out var pwProblem);
        if (pwProblem is not null)
        {
            Show(pwProblem, error: true);
            return;
        }
        // A null password leaves the stored one to the store. The last argument is true only when
        // the pending account is being taken over.
        var outcome = _store.Save(account, Password.Password.Length > 0 ? Password.Password : null, _existing is null && _pending is not null);
        // The typed password is cleared whatever the outcome, so after a failed save it has to be
        // typed again.
        Password.Clear();
        // A null outcome means success; any code closes nothing and is mapped to a message.
        if (outcome is null)
        {
            Saved = true;
            Close();
        }
        else
        {
            Show(outcome == "EPOSTA_PAROLA_GEREKLI"
                ? "Sunucu, kapı ya da kullanıcı adı değişti; kayıtlı şifre yeni sunucuya gönderilmez. Şifreyi yeniden yazın."
                : outcome == "EPOSTA_HESAP_GECERSIZ"
                    ? "Gönderen e-posta adresini yazın."
                    : "E-posta hesabı kaydedilemedi. Tekrar deneyin.", error: true);
        }
    }

    /// <summary>
    /// Forwards to TestAsync so the same path can be awaited directly.
    /// </summary>
    private async void Test_Click(object sender, RoutedEventArgs e) => await TestAsync();

    /// <summary>Deneme e-postasını gönderen adresine yollar; hiçbir şey kaydedilmez.</summary>
    internal async Task TestAsync()
    {
        if (_busy) return;
        var (account, problem) = Read();
        if (account is null)
        {
            Show(problem!, error: true);
            return;
        }
        var password = PasswordFor(account, out var pwProblem);
        // Unlike saving, a test needs a real password, so the pending case without a typed
        // password fails here.
        if (password is null)
        {
            Show(pwProblem ?? "Uygulama şifresini yazın.", error: true);
            return;
        }
        _busy = true;
        TestButton.IsEnabled = SaveButton.IsEnabled = false;
        Show("Gönderiliyor…", error: false);
        try
        {
            // The with expression keeps the built message but sends it only to the sender's own
            // address.
            var message = _testMessage(account) with { To = [account.FromAddress] };
            var outcome = await _sender.SendAsync(account, password, message, CancellationToken.None);
            if (outcome.Ok)
                Show(PluginTexts.MailTestOk(account.FromAddress), error: false);
            else
                Show(outcome.Code == "EPOSTA_KIMLIK"
                    ? "Deneme e-postası gönderilemedi. Uygulama şifresini kullandığınızdan emin olun."
                    : "Deneme e-postası gönderilemedi. Bağlantınızı denetleyip tekrar deneyin.", error: true);
        }
        finally
        {
            // Runs even when the send throws, so the buttons never stay disabled.
            _busy = false;
            TestButton.IsEnabled = SaveButton.IsEnabled = true;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Clears the typed password before the window closes.
        Password.Clear();
        Close();
    }
}
