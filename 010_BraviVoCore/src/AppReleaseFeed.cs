using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BraviVo.Core;

/// <summary>
/// <c>appreleases.json</c> kaydından okunan sürüm bilgisi.
///
/// <para>Şekil: <c>{"uygulama":"mali-muhasebe","surum":"6.12.0","tarih":"2026-11-26T18:00:00Z","notlar":"…"}</c>;
/// <c>tarih</c> ve <c>notlar</c> isteğe bağlı.</para>
/// </summary>
public sealed record AppReleaseInfo(string Version, DateTimeOffset? PublishedAt, string? Notes);

public static class AppReleaseFeed
{
    /// <summary>
    /// Kabul edilen sürüm biçimi: üç bölümlü sayısal sürüm (ör. <c>6.12.0</c>).
    /// </summary>
    private static readonly Regex Version = new(@"^[0-9]{1,5}\.[0-9]{1,5}\.[0-9]{1,5}$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Kabul edilen en büyük gövde boyutu (bayt). Daha büyük gövde en baştan reddedilir.
    /// </summary>
    public const int MaxBytes = 16 * 1024;

    /// <summary>
    /// JSON gövdesini ayrıştırır. Boş, çok büyük, bozuk veya başka uygulamaya ait gövdede <c>null</c> döner.
    /// </summary>
    public static AppReleaseInfo? Parse(ReadOnlySpan<byte> utf8Json, string folder)
    {
        // Size is checked before any copy or parse, so an oversized or empty body is rejected
        // without allocating. A body of exactly MaxBytes is still accepted.
        if (utf8Json.Length > MaxBytes || utf8Json.Length == 0)
            return null;

        try
        {
            // The span is copied into an array, which is capped at MaxBytes by the check above.
            // Nesting deeper than MaxDepth makes Parse throw JsonException, which the catch below
            // turns into null.
            using var doc = JsonDocument.Parse(utf8Json.ToArray(), new JsonDocumentOptions
            {
                // Beklenen yapı sığdır; derinlik sınırı girdiye karşı korur.
                MaxDepth = 8
            });
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return null;
            // Sahiplik kilidi: yalnız bu uygulamaya ait kayıt kabul edilir.
            if (!root.TryGetProperty("uygulama", out var uApp) || uApp.ValueKind != JsonValueKind.String
                || uApp.GetString() != folder)
                return null;
            if (!root.TryGetProperty("surum", out var sEl) || sEl.ValueKind != JsonValueKind.String)
                return null;
            var version = sEl.GetString() ?? "";
            if (!Version.IsMatch(version))
                return null;

            // A missing, non-string or unparsable date leaves PublishedAt null and does not reject
            // the entry. A timestamp without an offset is taken as UTC.
            DateTimeOffset? published = root.TryGetProperty("tarih", out var dEl)
                && dEl.ValueKind == JsonValueKind.String
                && DateTimeOffset.TryParse(dEl.GetString(), CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d)
                ? d
                : null;

            string? notes = null;
            if (root.TryGetProperty("notlar", out var nEl) && nEl.ValueKind == JsonValueKind.String)
            {
                // Satır sonu dışındaki denetim karakterleri silinir, uzun notlar kısaltılır.
                var arindirilmis = new string((nEl.GetString() ?? "")
                    .Where(c => c == '\n' || !char.IsControl(c)).ToArray()).Trim();
                // Trimming happens first, so notes made only of whitespace or control characters
                // become null. For example, 1500 characters become the first 999 plus the
                // ellipsis, which is exactly 1000.
                notes = arindirilmis.Length == 0
                    ? null
                    : arindirilmis.Length <= 1000 ? arindirilmis : arindirilmis[..999] + "…";
            }

            // The result is returned only after the application and version checks pass. Date and
            // notes never cause rejection.
            return new AppReleaseInfo(version, published, notes);
        }
        catch (JsonException)
        {
            // Only JSON errors are mapped to null here.
            return null;
        }
    }
}
