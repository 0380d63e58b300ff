using System.Security.Cryptography;

namespace BraviVo.Core;

/// <summary>
/// Eklenti katalog bildirimi: dogrulanmis imza ve ayristirilmis eklenti katalogu.
/// </summary>
public sealed record PluginCatalogCheck(
    bool Ok,
    string Code,
    PluginCatalog? Catalog,
    UpdateSignatureResult? Signature,
    bool AlreadyCurrent)
{
    /// <summary>
    /// Bildirimin imzasini eklenti urun kimligiyle denetler. Yalniz sira ve son gecerlilik damgasi tasiyan
    /// V2 imzali bildirim kabul edilir. Ayristirilan JSON <see cref="PluginCatalog.Parse"/> ile
    /// dogrulanmadan <c>Catalog</c> dondurulmez.
    /// </summary>
    public static PluginCatalogCheck Evaluate(
        ReadOnlySpan<byte> notice, UpdateSignatureState state, DateTimeOffset now,
        IReadOnlyDictionary<string, UpdateSigningKey>? keys = null,
        bool acceptV1Rows = false)
    {
        // An empty notice or one over 262144 bytes is refused before any signature work, so
        // oversized input never reaches verification or parsing.
        if (notice.Length == 0 || notice.Length > PluginTrust.MaxCatalogBytes)
        {
            return new PluginCatalogCheck(false, "EKLENTI_KATALOG_BOYUT", null, null, false);
        }

        var signature = UpdateSignature.CheckManifest(
            notice, "pusula-eklentiler", state, now, keys,
            false);
        if (!signature.Ok)
        {
            // A stale sequence keeps its own catalog code; every other signature failure is
            // reported as its code with the EKLENTI_KATALOG_ prefix.
            var code = signature.Code == "SIRA_ESKI" ? "EKLENTI_KATALOG_SIRA_ESKI" : $"EKLENTI_KATALOG_{signature.Code}";
            // AlreadyCurrent is true only when the sequence is refused as stale yet equals the
            // stored one, so a resent copy of the current catalog can be told apart from an older
            // one.
            return new PluginCatalogCheck(
                false,
                code,
                null,
                signature,
                signature.Code == "SIRA_ESKI" && signature.SameSequence);
        }

        // V1 iletileri (imzada tazelik damgasi yok) suresiz iletiye donusmesin diye V2'den baska kabul edilmez.
        if (!signature.V2 || signature.Sequence is not { } sequence || signature.ExpiresAt is not { } expiresAt)
        {
            // Signature is still returned so the caller can see which key and version were
            // checked.
            return new PluginCatalogCheck(false, "EKLENTI_KATALOG_V2_GEREKLI", null, signature, false);
        }

        // Tazelik imzadaki ExpiresAt damgasindan gelir.
        var parsed = PluginCatalog.Parse(notice, sequence, expiresAt, acceptV1Rows);
        // Catalog is set only when both the signature and the parse succeed; a failed parse still
        // carries the verified signature.
        return parsed is null
            ? new PluginCatalogCheck(false, "EKLENTI_KATALOG_GECERSIZ", null, signature, false)
            : new PluginCatalogCheck(true, "EKLENTI_KATALOG_TAMAM", parsed, signature, false);
    }
}
