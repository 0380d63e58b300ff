/*
 * Removes a plugin's local data and, when asked, extra items tied to it. RemoveOutside deletes the
 * plugin's WebView2 profile folder and the files it owns in the root's "gizli" folder. Scope
 * reports which extras can be offered: the mail account, by its source, and mirror backup copies,
 * by count. The caller passes that scope back with the user's choices to RemoveChosen.
 * SweepProfiles deletes profile folders left over for plugins the caller does not keep. Links are
 * never followed, and IO or access errors become codes, counts or log warnings instead of
 * exceptions.
 */
namespace BraviVo.Core.Plugins;

/// <summary>
/// Kaldırmada sunulabilecek seçeneklerin kapsamı: e-posta hesabının kaynağı
/// ve ayna klasöründeki yedek kopyaların sayısı.
/// </summary>
public sealed record PluginRemovalScope(string? MailAccountSource, string? MirrorFolder, int MirrorCopies)
{
    /// <summary>
    /// Exact ordinal string comparisons, so a null source makes both this and KeepsMailAccount
    /// false.
    /// </summary>
    public bool OffersMailAccount => MailAccountSource == "cetele-goc";
    public bool KeepsMailAccount => MailAccountSource == "pusula";
    public bool OffersMirror => MirrorCopies > 0;
}

public sealed record PluginRemovalChoices(bool MailAccount, bool Mirror)
{
    public static readonly PluginRemovalChoices None = new(false, false);
}

/// <summary>Seçilenlerin kaldırılma sonucu.</summary>
public sealed record PluginRemovalExtras(bool MailAccountFailed, int MirrorDeleted, int MirrorLeft)
{
    public static readonly PluginRemovalExtras Nothing = new(false, 0, 0);
}

/// <summary>
/// Bir eklentinin yerel verisini temizleyen ve profil kalıntılarını süpüren parça.
/// </summary>
public sealed class PluginLocalData(
    string root,
    string? webViewFolder,
    Func<string, string?> mirrorFolder,
    IMailAccountStore mail,
    IDiagnosticLog log)
{
    /// <summary>
    /// SweepProfiles matches folders by this same prefix, so folders created under a different
    /// prefix would no longer be swept.
    /// </summary>
    public const string ProfilePrefix = "WV2Profile_eklenti-";
    public const string BrowserFolder = "EBWebView";
    /// <summary>
    /// Joined to the plugin id, so id "abc" owns "abc-eposta-sayac.json".
    /// </summary>
    private const string CounterSuffix = "-eposta-sayac.json";

    public static bool HasRemovalWindow(string pluginId) => pluginId == "cetele";

    /// <summary>Eklentinin WebView2 profil klasörü.</summary>
    public static string ProfileFolder(string webViewFolder, string pluginId)
    {
        // Ids failing IsPluginId throw here, before the id is joined into a path.
        if (!PluginManifestValidator.IsPluginId(pluginId)) throw new ArgumentException("EKLENTI_KIMLIK", nameof(pluginId));
        // Gives webViewFolder/EBWebView/WV2Profile_eklenti-<id>.
        return Path.Combine(webViewFolder, BrowserFolder, ProfilePrefix + pluginId);
    }

    /// <summary>Eklentinin yerel verisini siler. Dönüş: silinemeyen veri varsa hata kodu, yoksa null.</summary>
    public string? RemoveOutside(string pluginId)
    {
        // An invalid id returns the failure code without touching the disk.
        if (!PluginManifestValidator.IsPluginId(pluginId)) return "EKLENTI_VERI_SILINEMEDI";
        // A profile that cannot be deleted is only logged; the returned code reflects only the
        // "gizli" files.
        if (webViewFolder is not null && !DeleteTree(ProfileFolder(webViewFolder, pluginId)))
            log.Write(DiagnosticLevel.Warning, "eklenti:" + pluginId, "EKLENTI_PROFIL_KALDI (sonraki açılışta silinir)");
        // Yalnız bu eklentinin yazdığı dosyalar silinir.
        string private_ = Path.Combine(root, "gizli");
        // Names owned by this plugin; a file matches its name exactly or its name plus a dot, so
        // "abc-eposta-sayac.json.tmp" matches but "abc-eposta-sayac.jsonx" does not.
        List<string> owned = new() { pluginId + CounterSuffix };
        if (pluginId == "cetele")
            owned.AddRange(["bekleyen-eposta.json", "bekleyen-eposta.dpapi"]);
        bool ok = true;
        // Only a real directory is entered; a "gizli" that is a link is left alone and counted as
        // a failure in the else branch.
        if (Directory.Exists(private_) && new DirectoryInfo(private_).LinkTarget is null)
        {
            foreach (FileInfo file in new DirectoryInfo(private_).EnumerateFiles())
            {
                if (!owned.Any(n => file.Name == n || file.Name.StartsWith(n + ".", StringComparison.Ordinal))) continue;
                // One failed delete sets ok to false but the loop goes on with the remaining
                // files.
                try { file.Delete(); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { ok = false; }
            }
        }
        else if (Directory.Exists(private_)) ok = false;
        if (!ok) log.Write(DiagnosticLevel.Warning, "eklenti:" + pluginId, "EKLENTI_VERI_SILINEMEDI gizli");
        return ok ? null : "EKLENTI_VERI_SILINEMEDI";
    }


    /// <summary>
    /// Kaldırma sırasında sunulabilecek seçeneklerin kapsamı.
    /// </summary>
    public PluginRemovalScope Scope(string pluginId)
    {
        // The callback is asked only for a valid id while the folder permission is not hidden;
        // otherwise mirror stays null and the copy count is zero.
        string? mirror = PluginManifestValidator.IsPluginId(pluginId) && !PluginDeferredPermissions.IsHidden("yedek.klasor")
            ? mirrorFolder(pluginId)
            : null;
        string? source;
        try
        {
            // A hidden send permission, a null store or no account all give a null source, so no
            // mail option is offered.
            source = PluginDeferredPermissions.IsHidden("eposta.gonder") ? null : mail?.Account?.Source;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Hesap okunamazsa hesap yokmuş gibi davranılır.
            source = null;
        }
        // The count is taken now; RemoveChosen lists the copies again, so the files it deletes can
        // differ from this count.
        return new PluginRemovalScope(source, mirror, Copies(mirror).Count);
    }

    /// <summary>Seçilenleri siler. Dönüş: e-posta hesabı ve ayna kopyaları için sonuç.</summary>
    public PluginRemovalExtras RemoveChosen(PluginRemovalScope scope, PluginRemovalChoices choices)
    {
        bool mailFailed = false;
        // The account is read again and must still have source "cetele-goc"; any other account is
        // never deleted, even when chosen. If Delete returns false, the mail removal counts as
        // failed.
        if (choices.MailAccount && mail?.Account is { } account && account.Source == "cetele-goc")
            mailFailed = !mail.Delete();
        int deleted = 0, left = 0;
        // Each file is deleted on its own, and a failure only raises left: three copies with one
        // locked give deleted 2 and left 1.
        if (choices.Mirror)
            foreach (FileInfo file in Copies(scope.MirrorFolder))
            {
                try
                {
                    file.Delete();
                    deleted++;
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    left++;
                }
            }
        // Logged only when something was chosen, as a warning if the mail delete failed or any
        // copy remains.
        if (choices.MailAccount || choices.Mirror)
            log.Write(mailFailed || left > 0 ? DiagnosticLevel.Warning : DiagnosticLevel.Info,
                "eklentiler",
                "Kaldırma seçimleri: e-posta " + (choices.MailAccount ? (mailFailed ? "silinemedi" : "tamam") : "yok")
                + ", ayna " + deleted + " silindi " + left + " kaldı");
        return new PluginRemovalExtras(mailFailed, deleted, left);
    }

    /// <summary>
    /// Deletes each profile folder whose id passes IsPluginId and that keep rejects, and returns
    /// how many were removed.
    /// </summary>
    public int SweepProfiles(Func<string, bool> keep)
    {
        if (webViewFolder is null) return 0;
        string browser = Path.Combine(webViewFolder, BrowserFolder);
        if (!Directory.Exists(browser)) return 0;
        int removed = 0;
        try
        {
            foreach (DirectoryInfo directory in new DirectoryInfo(browser).EnumerateDirectories(ProfilePrefix + "*"))
            {
                // "WV2Profile_eklenti-abc" gives the id "abc".
                string id = directory.Name[ProfilePrefix.Length..];
                if (!PluginManifestValidator.IsPluginId(id) || keep(id)) continue;
                if (DeleteTree(directory.FullName)) removed++;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        if (removed > 0) log.Write(DiagnosticLevel.Info, "eklentiler", "Kalan sayfa profili silindi: " + removed);
        return removed;
    }

    private static List<FileInfo> Copies(string? folder)
    {
        try
        {
            // No folder, a missing folder, or a link at the folder or up to three levels above it
            // yields no copies.
            if (folder is null || !Directory.Exists(folder) || ThroughLink(folder)) return [];
            // Ayna klasörü ile islem-oncesi alt klasöründeki yedekler sayılır.
            List<DirectoryInfo> sides = [new DirectoryInfo(folder)];
            // The "islem-oncesi" subfolder is added only when it exists and is not a link.
            DirectoryInfo auto = new(Path.Combine(folder, "islem-oncesi"));
            if (auto.Exists && auto.LinkTarget is null) sides.Add(auto);
            // Only files directly in these folders count, and only if they are not links, end in
            // ".db" (case-sensitive) and are recognised by PluginBackupNames.
            return sides.SelectMany(d => d.EnumerateFiles())
                .Where(f => f.LinkTarget is null && f.Name.EndsWith(".db", StringComparison.Ordinal)
                    && PluginBackupNames.IsRecognised(f.Name))
                .ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return []; }
    }

    // Klasörün kendisi ya da ilk üç üst klasöründen biri bağlantıysa true döner.
    private static bool ThroughLink(string folder)
    {
        DirectoryInfo? at = new(folder);
        for (int depth = 0; depth < 4 && at is not null; depth++, at = at.Parent)
            if (at.Exists && at.LinkTarget is not null) return true;
        return false;
    }

    // Silinecek dizin bir bağlantı düğümüyse içine hiç girilmez: yalnız bağlantı silinir.
    private static bool DeleteTree(string path)
    {
        try
        {
            DirectoryInfo directory = new(path);
            // A path that is already gone counts as success.
            if (!directory.Exists) return true;
            if (directory.LinkTarget is not null) directory.Delete();
            else directory.Delete(true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        // Success is whether the path still exists, so swallowed errors and partial recursive
        // deletes both return false.
        return !Directory.Exists(path);
    }
}
