using System.Runtime.InteropServices;

namespace BraviVo.Esitleme.Windows;

/// <summary>Bulut algılamasının sonucu: klasör bulutta mı, hangi hizmet, nasıl anlaşıldı.</summary>
public sealed record BulutKaniti(bool Bulutta, string? Hizmet, BulutAlgilamaYolu Yol)
{
    public static BulutKaniti Yok { get; } = new(false, null, BulutAlgilamaYolu.Yok);
}

/// <summary>
/// Klasörün bir bulut hizmetiyle eşitlenip eşitlenmediğini yalnız okuyarak anlamaya çalışır: (1) bir
/// istemcinin Windows'a bildirdiği eşitleme kökünün içinde mi (Cloud Files API); (2) OneDrive, Dropbox,
/// Google Drive, iCloud ya da Box'ın bilinen klasörlerinden birinin içinde mi; (3) sürücünün adı
/// "Google Drive" mı. Algılanamayan bulut klasörü olabilir.
/// </summary>
public static class BulutAlgilama
{
    private const int CfSyncRootInfoProvider = 1;

    /// <summary>Önce yazılan yol, sonra (varsa) bağları çözülmüş gerçek yol denenir; ilk kanıt döner.</summary>
    public static BulutKaniti IkiYoldanAlgila(string yazilanYol, string? gercekYol)
    {
        var kanit = Algila(yazilanYol);
        return kanit.Bulutta || gercekYol is null ? kanit : Algila(KlasorZinciri.DuzYol(gercekYol));
    }

    private static BulutKaniti Algila(string yol)
    {
        var normal = GuvenliYol.KokDogrula(yol).Normal;
        if (normal is null) return BulutKaniti.Yok;
        if (SaglayiciAdi(normal) is { } saglayici) return new(true, saglayici, BulutAlgilamaYolu.BulutDosyalariApi);
        foreach (var (hizmet, klasor) in BilinenKlasorler())
            if (GuvenliYol.KokDogrula(klasor).Normal is { } k && GuvenliYol.IcindeMi(k, normal))
                return new(true, hizmet, BulutAlgilamaYolu.BilinenKlasor);
        try
        {
            if (normal.Length >= 3 && normal[1] == ':'
                && string.Equals(new DriveInfo(normal[..3]).VolumeLabel, "Google Drive", StringComparison.OrdinalIgnoreCase))
                return new(true, "Google Drive", BulutAlgilamaYolu.BirimEtiketi);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { }
        return BulutKaniti.Yok;
    }

    /// <summary>Yol bir eşitleme kökünün içindeyse sağlayıcının adı (CF_SYNC_ROOT_PROVIDER_INFO.ProviderName).</summary>
    private static string? SaglayiciAdi(string normal)
    {
        var tampon = new byte[4 + 2 * 256 + 2 * 256];
        try
        {
            if (CfGetSyncRootInfoByPath(normal, CfSyncRootInfoProvider, tampon, (uint)tampon.Length, out _) < 0) return null;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { return null; }
        var ad = System.Text.Encoding.Unicode.GetString(tampon, 4, 2 * 256);
        ad = ad[..(ad.IndexOf('\0') is var n and >= 0 ? n : ad.Length)];
        return ad.Length == 0 ? "bulut" : ad;
    }

    private static IEnumerable<(string Hizmet, string Klasor)> BilinenKlasorler()
    {
        foreach (var d in new[] { "OneDrive", "OneDriveConsumer", "OneDriveCommercial" })
            if (Environment.GetEnvironmentVariable(d) is { Length: > 0 } od) yield return ("OneDrive", od);
        var profil = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (profil.Length == 0) yield break;
        foreach (var (hizmet, ad) in new[]
        {
            ("OneDrive", "OneDrive"), ("Dropbox", "Dropbox"), ("Google Drive", "Google Drive"),
            ("Google Drive", "My Drive"), ("iCloud", "iCloudDrive"), ("iCloud", "iCloud Drive"), ("Box", "Box"),
        })
            yield return (hizmet, Path.Combine(profil, ad));
    }

    [DllImport("cldapi.dll", CharSet = CharSet.Unicode)]
    private static extern int CfGetSyncRootInfoByPath(string yol, int sinif, [Out] byte[] tampon, uint boy, out uint donen);
}
