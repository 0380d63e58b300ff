using BraviVo.Core;

namespace BraviVo.Presentation.ViewModels;

/// <summary>
/// The demo mode's certificate register: fictional firms, hashed with a key
/// the demo register generates for itself.
/// </summary>
public static class DemoCertificates
{
    /// <summary>A one-off key, so a demo record is not findable by anything a real office would hold.</summary>
    public static InMemoryCertificateRegister Create(DateTimeOffset now)
    {
        // The demo's dates are anchored to the Turkish calendar day of now, so day offsets match
        // what the register counts as today.
        var today = RegisterRules.TurkeyDate(now);
        // A fresh hash key per call means two demo registers never share record digests, and none
        // matches a real office's.
        var settings = RegisterSettings.Default with { Consent = true, ConsentNotice = "1.4", HashKey = RegisterSettings.NewHashKey(), LastCheck = now };
        var key = settings.HashKeyBytes();

        return new InMemoryCertificateRegister(settings, new[]
        {
            D("ÖRNEK KIRTASİYE LTD. ŞTİ.", "1111111111", RegisterKind.MaliMuhur, "kamusm", -3, "Ayşe Örnek", 1),
            D("KURGU PETROL LTD. ŞTİ.", "1111111112", RegisterKind.Nes, "eguven", 9, "Can Kurgu", 2),
            D("DENEME GIDA A.Ş.", "1111111113", RegisterKind.MaliMuhur, "ptt", 41, "Ayşe Örnek"),
            D("ÖRNEK İNŞAAT LTD. ŞTİ.", null, RegisterKind.Nes, "turktrust", 220),
        });

        // Days is an offset from today; negative values give an already-expired record, as with
        // the first firm at -3.
        RegisterRecord D(
            string firm, string? vkn, RegisterKind kind, string provider, int days,
            string? owner = null, int step = 0)
        {
            // A demo record's identity is its VKN's keyed digest.
            var digest = RegisterHash.VknDigest(vkn);
            // A record without a VKN gets no hash, so the fourth demo firm has no identity digest.
            var hash = digest is null ? null : RegisterHash.Keyed(key, digest);
            return new RegisterRecord(
                RegisterRecord.NewId(), firm, hash, kind, provider,
                null, kind is RegisterKind.MaliMuhur ? hash : null,
                today.AddDays(days), owner, step,
                RegisterSource.Manual, null, null, now, now);
        }
    }
}
