/*
 * Reads and writes a versioned JSON envelope through AtomikDosya. A missing file yields the
 * default value. A newer-version file is returned as read, or throws DepoSurumuYeniHatasi when its
 * content cannot be parsed. A damaged file falls back to its ".bak"; only a caller holding the
 * lock gets the damaged file quarantined and the backup written back. Yaz refuses to overwrite a
 * newer-version file and stamps the current version and clock time.
 */
using System.Text.Json;

namespace BraviVo.Esitleme.Depo;

/// <summary>
/// Şema sürümlü JSON belgesi: {"semaSurumu":n,"yazildi":...,"veri":{...}}. Bozuk belge kilit
/// altındaysa karantinaya alınır ve varsa .bak yedeğinden kurtarılır. Daha yeni sürümün belgesi
/// içeriğiyle okunur (boş sayılmaz) ama üzerine yazılmaz.
/// </summary>
public sealed class JsonBelge<T>(string yol, int semaSurumu, Func<T> varsayilan, Func<DateTimeOffset> saat)
{
    /// <summary>
    /// Coz looks up "semaSurumu" and "veri" by exactly these names, so the serializer options must
    /// name the envelope's properties that way.
    /// </summary>
    private sealed record Zarf(int SemaSurumu, DateTimeOffset Yazildi, T Veri);

    /// <param name="kilitli">Belgenin kilidi tutuluyor: onarım (karantina, yedekten geri yazma) yapılabilir.</param>
    public BelgeOkuma<T> Oku(bool kilitli)
    {
        var bayt = AtomikDosya.Oku(yol);
        if (bayt is null) return new(varsayilan(), BelgeDurumu.Yok, 0, false);
        var (deger, surum) = Coz(bayt);
        // A newer document is never repaired or reset, even under the lock.
        if (surum > semaSurumu)
            return deger is null ? throw new DepoSurumuYeniHatasi() : new(deger, BelgeDurumu.DahaYeniSurum, surum, false);
        if (deger is not null) return new(deger, BelgeDurumu.Tamam, surum, false);

        var yedek = AtomikDosya.Oku(yol + ".bak");
        var (yedekDeger, yedekSurum) = yedek is null ? ((T?)default, 0) : Coz(yedek);
        // A backup is used only when its content parses and its version is not newer than this
        // one.
        if (yedekDeger is not null && yedekSurum <= semaSurumu)
        {
            if (kilitli)
            {
                AtomikDosya.KarantinayaAl(yol, saat());
                // The backup's bytes go back unchanged and without a new ".bak", so the
                // quarantined file does not replace the good backup.
                AtomikDosya.Yaz(yol, yedek!, false);
            }
            return new(yedekDeger, BelgeDurumu.YedektenKurtarildi, yedekSurum, false);
        }
        // Without the lock the damaged file stays in place, and each read returns the default
        // again.
        if (kilitli) AtomikDosya.KarantinayaAl(yol, saat());
        return new(varsayilan(), BelgeDurumu.BozukSifirlandi, 0, false);
    }

    /// <param name="yedekle">Önceki dosya .bak olarak saklansın.</param>
    public void Yaz(T deger, bool yedekle)
    {
        var mevcut = AtomikDosya.Oku(yol);
        // Checked before writing, so a newer document is never downgraded; an unreadable current
        // file does not block the write.
        if (mevcut is not null && Coz(mevcut).Surum > semaSurumu) throw new DepoSurumuYeniHatasi();
        AtomikDosya.Yaz(yol, JsonSerializer.SerializeToUtf8Bytes(new Zarf(semaSurumu, saat(), deger), DepoJson.Secenekler),
            yedekle);
    }

    /// <summary>Sürüm okunamazsa 0, içerik okunamazsa değer null.</summary>
    private static (T? Deger, int Surum) Coz(byte[] bayt)
    {
        int surum = 0;
        try
        {
            using var belge = JsonDocument.Parse(bayt);
            // A missing, non-integer or below-1 version gives (null, 0), which Oku treats as
            // damaged.
            if (belge.RootElement.ValueKind != JsonValueKind.Object
                || !belge.RootElement.TryGetProperty("semaSurumu", out var s) || !s.TryGetInt32(out surum) || surum < 1)
                return (default, 0);
            return belge.RootElement.TryGetProperty("veri", out var v) && v.ValueKind == JsonValueKind.Object
                ? (v.Deserialize<T>(DepoJson.Secenekler), surum)
                : (default, surum);
        }
        catch (Exception e) when (e is JsonException or NotSupportedException or InvalidOperationException)
        {
            // A failure after the version was read keeps that version. For example, version 3 with
            // a broken "veri" gives (null, 3).
            return (default, surum);
        }
    }
}
