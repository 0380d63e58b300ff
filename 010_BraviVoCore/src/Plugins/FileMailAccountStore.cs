/*
 * Keeps one mail account on disk as a JSON settings file plus a password file encrypted by the
 * injected protector, both under root. A second "pending" pair sits in the gizli subfolder and can
 * only be written while no valid live account exists. An account or password is reported only when
 * both files of its pair read back and pass MailAccountRules. Every public member holds one lock.
 * All writes go through WriteAtomic, which writes a temporary file and then moves it over the
 * target.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BraviVo.Core.Plugins;

/// <summary>Kayitli e-posta hesabini saklayan yer. Bir hesap iki dosyadan olusur:
/// eposta-hesabi.json (saglayici/host/port/guvenlik/kullanici/gonderici) ve eposta-hesabi.dpapi
/// (IMailSecretProtector ile korunan parola).</summary>
public sealed class FileMailAccountStore : IMailAccountStore
{
    public const string AccountFile = "eposta-hesabi.json";
    public const string PasswordFile = "eposta-hesabi.dpapi";
    /// <summary>Canli hesap yokken kaydedilen bekleyen hesap — ayri dosyalar, canli hesabi ezmez.</summary>
    public const string PendingAccountFile = "bekleyen-eposta.json";
    public const string PendingPasswordFile = "bekleyen-eposta.dpapi";
    /// <summary>Bekleyen hesap dosyalarinin alt klasoru.</summary>
    const string SecretFolder = "gizli";
    /// <summary>
    /// Monitor locks are reentrant, so Account can call Password() while already holding this lock.
    /// </summary>
    readonly object _gate = new();

    string root;
    IMailSecretProtector protector;

    public FileMailAccountStore(string root, IMailSecretProtector protector)
    { this.root = root; this.protector = protector; }

    string LivePath(string name) => System.IO.Path.Combine(root, name);
    /// <summary>
    /// Pending files live in root/gizli, while live files sit directly in root.
    /// </summary>
    string PendingPath(string name) => System.IO.Path.Combine(root, SecretFolder, name);

    /// <summary>
    /// Goes through Password(), which already requires the JSON to be valid, so a live account
    /// counts only when both files decode and validate.
    /// </summary>
    public MailAccount? Account { get { lock (_gate) return Password() is null ? null : Read(LivePath(AccountFile)); } }
    public MailAccount? Pending { get { lock (_gate) return ReadSecret(PendingPath(PendingPasswordFile)) is null ? null
        : Read(PendingPath(PendingAccountFile)); } }
    /// <summary>
    /// A password left behind without a readable account JSON is never returned.
    /// </summary>
    public string? Password() { lock (_gate) return Read(LivePath(AccountFile)) is null ? null : ReadSecret(LivePath(PasswordFile)); }

    /// <summary>
    /// Returns null on success or an error code string; with fromPending it promotes the pending
    /// pair to live and then removes it.
    /// </summary>
    public string? Save(MailAccount account, string? newPassword, bool fromPending = false)
    {
        lock (_gate)
        {
            if (!MailAccountRules.IsValid(account)
                || newPassword is not null && !MailAccountRules.IsPassword(newPassword))
                return "EPOSTA_HESAP_GECERSIZ";
            // Yeni parola yoksa: once ayni uca ait bekleyen hesabin parolasi, sonra canli hesabinki.
            string? password = newPassword;
            // The pending password is reused only when called from the pending flow and the stored
            // pending account has the same endpoint as the one being saved.
            if (password is null && fromPending && Read(PendingPath(PendingAccountFile))
                is { } pendingAccount && MailAccount.SameEndpoint(pendingAccount, account))
                password = ReadSecret(PendingPath(PendingPasswordFile));
            // With no password supplied, the existing live password file is kept untouched. This
            // requires the live account to share the endpoint and its password to still decrypt.
            bool liveSecret = password is null && Read(LivePath(AccountFile)) is { } liveAccount
                && MailAccount.SameEndpoint(liveAccount, account) && ReadSecret(LivePath(PasswordFile)) is { };
            if (password is null && !liveSecret)
                return "EPOSTA_PAROLA_GEREKLI";
            try
            {
                Directory.CreateDirectory(root);
                // The account JSON is written last. For a first save, Account and Password stay
                // null until both files exist.
                if (password is not null)
                    WriteAtomic(LivePath(PasswordFile), protector.Protect(Encoding.UTF8.GetBytes(password)));
                WriteAtomic(LivePath(AccountFile), Serialize(account));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException)
            { return "EPOSTA_HESAP_YAZILAMADI"; }
            // Cleanup runs only after both writes succeed; a failed delete is ignored and the save
            // still reports success.
            if (fromPending)
                DeleteFiles(new[] { PendingPath(PendingAccountFile), PendingPath(PendingPasswordFile) });
            return null;
        }
    }

    /// <summary>
    /// Removes both live and pending pairs. A missing file counts as success; false means at least
    /// one delete threw.
    /// </summary>
    public bool Delete()
    { lock (_gate) { return DeleteFiles(LivePath(AccountFile), LivePath(PasswordFile),
        PendingPath(PendingAccountFile), PendingPath(PendingPasswordFile)); } }

    /// <summary>Yalniz canli hesap YOKSA bekleyen hesabi kaydeder.</summary>
    public bool SavePending(MailAccount account, string password)
    { lock (_gate)
        {
            // Only a live JSON that parses and validates blocks this; an unreadable or invalid
            // live file does not.
            if (Read(LivePath(AccountFile)) is not null || !MailAccountRules.IsValid(account)
                || !MailAccountRules.IsPassword(password)) return false;
            try
            { Directory.CreateDirectory(System.IO.Path.Combine(root, SecretFolder));
                // Kalici hesabin Save'i ile ayni atomik sira: once parola, sonra hesap.
                WriteAtomic(PendingPath(PendingPasswordFile), protector.Protect(Encoding.UTF8.GetBytes(password)));
                WriteAtomic(PendingPath(PendingAccountFile), Serialize(account));
                return true; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException)
            { return false; }
        } }

    /// <summary>Hesap dosyasinin bicimi — v surumu, anahtar kumesi SABIT.</summary>
    static byte[] Serialize(MailAccount a) => JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object?>
    {
        ["v"] = 1, ["saglayici"] = a.Provider, ["host"] = a.Host, ["port"] = a.Port,
        ["guvenlik"] = a.Security, ["kullanici"] = a.Username, ["gonderenAd"] = a.SenderName,
        ["gonderenEposta"] = a.SenderAddress, ["kaynak"] = a.Source,
    });

    /// <summary>Dosya yoksa, buyukse ya da bicim/adres gecersizse null.</summary>
    static MailAccount? Read(string file)
    {
        try
        {
            // Files over 16 KiB are rejected before parsing.
            if (!File.Exists(file) || new FileInfo(file).Length > 16_384) return null;
            using var doc = JsonDocument.Parse(File.ReadAllBytes(file));
            var o = doc.RootElement;
            // Missing or non-string fields become "\0". That value fails the regexes,
            // MailAddressRules, the Clean comparison and the allow-lists, so the account is
            // discarded.
            string S(string n) => o.TryGetProperty(n, out var e) && e.ValueKind == JsonValueKind.String
                ? e.GetString()! : "\0";
            // The version must be exactly 1; a non-integer number makes GetInt32 throw
            // FormatException, which is caught below.
            if (!o.TryGetProperty("v", out var v) || v.ValueKind != JsonValueKind.Number || v.GetInt32() != 1
                || !o.TryGetProperty("port", out var portEl) || !portEl.TryGetInt32(out var port))
                return null;
            var a = new MailAccount(S("saglayici"), S("host"), port, S("guvenlik"), S("kullanici"),
                S("gonderenAd"), S("gonderenEposta"), S("kaynak"));
            return MailAccountRules.IsValid(a) ? a : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException
            or InvalidOperationException or FormatException) { return null; }
    }

    /// <summary>Parolayi cozer; gecersizse null. Cozulen baytlar is bitince sifirlanir.</summary>
    string? ReadSecret(string file)
    {
        try
        {
            // The encrypted blob is capped at 64 KiB.
            if (!File.Exists(file) || new FileInfo(file).Length > 65_536) return null;
            byte[] d = protector.Unprotect(File.ReadAllBytes(file));
            // Strict UTF-8 decoding throws an ArgumentException-derived error on bad bytes, which
            // yields null. The plaintext bytes are zeroed whether decoding succeeds or not.
            try { string p = new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(d); return MailAccountRules.IsPassword(p) ? p : null; }
            finally { CryptographicOperations.ZeroMemory(d); }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException or ArgumentException)
        { return null; }
    }

    /// <summary>Gecici dosyaya WriteThrough ile yazar, sonra hedefin ustune tasir.</summary>
    internal static void WriteAtomic(string path, byte[] data)
    {
        // The temp name is the target plus 8 random hex characters and ".gecici", so it is created
        // in the target's own directory.
        string scrap = path + "." + Convert.ToHexString(RandomNumberGenerator.GetBytes(4)) + ".gecici";
        try
        {
            // CreateNew fails rather than reuse an existing temp file; WriteThrough asks the OS to
            // skip its write cache.
            using (var f = new FileStream(scrap, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096,
                FileOptions.WriteThrough)) f.Write(data);
            File.Move(scrap, path, overwrite: true);
        }
        finally
        {
            // Removes the temp file only when the write or move failed; after a successful move it
            // no longer exists.
            try { if (File.Exists(scrap)) File.Delete(scrap); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    static bool DeleteFiles(params string[] files)
    {
        bool clean = true;
        foreach (var f in files)
            try { if (File.Exists(f)) File.Delete(f); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { clean = false; }
        return clean;
    }
}
