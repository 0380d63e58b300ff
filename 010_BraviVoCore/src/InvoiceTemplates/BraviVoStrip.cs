/*
 * Builds the branded card that is stamped into invoice and despatch-note view templates. Its text
 * pieces depend on the document kind, and its logo is an embedded PNG read once as base64. It has
 * hard-coded inline CSS and an XSLT named template that reads its style, logo and five text slots
 * from the $mo-st, $mo-l and $mo-a1…$mo-a5 variables. Helpers derive a rotated substitution
 * alphabet from the card text, fixed-position samples of the logo, and a SHA-256 digest over
 * texts, logo, style and link, plus the title, text and marker class for a broken template.
 */
using System.Security.Cryptography;
using System.Text;

namespace BraviVo.Core.InvoiceTemplates;

/// <summary>
/// Görünüm şablonlarına basılan "Bu fatura/irsaliye … ile tasarlandı" kartı.
/// </summary>
public static class BraviVoStrip
{
    /// <summary>e-Fatura kartının metin parçaları.</summary>
    public static readonly IReadOnlyList<string> Pieces =
    [
        "Bu fatura ",
        "Calvavia Pusula",
        " ile tasarlandı.",
        "bravivo.example · Mali İşlerinizin Tek Adresi",
        "bravivo.example",
    ];

    /// <summary>e-İrsaliye kartının metin parçaları.</summary>
    public static readonly IReadOnlyList<string> DespatchPieces =
        [ "Bu irsaliye ", .. Pieces.Skip(1) ];

    /// <summary>Doküman türüne göre metin parçaları.</summary>
    public static IReadOnlyList<string> PiecesFor(DocumentKind kind) =>
        kind == DocumentKind.EIrsaliye ? DespatchPieces : Pieces;

    /// <summary>Kartın düz metni.</summary>
    public static string TextFor(DocumentKind kind)
    {
        // Only EIrsaliye selects the despatch pieces; every other kind falls back to the invoice
        // pieces.
        var p = PiecesFor(kind);
        // The first three pieces join without separators because they already carry their own
        // spaces; the tagline and the last piece are then added, each after a single space.
        return p[0] + p[1] + p[2] + " " + p[3] + " " + p[4];
    }

    /// <summary>e-Fatura kartının düz metni.</summary>
    public static string Text => TextFor(DocumentKind.EFatura);

    /// <summary>
    /// Lazy defers reading the resource until Logo is first used and then reuses the same base64
    /// string.
    /// </summary>
    private static readonly Lazy<string> LogoBase64 = new(() =>
    {
        // The resource name must match the embedded file exactly, or the ?? turns the null stream
        // into an InvalidOperationException.
        using var s = typeof(BraviVoStrip).Assembly
                .GetManifestResourceStream("BraviVo.Sablon.logomark-32.png")
            ?? throw new InvalidOperationException("TEMPLATE_STRIP_LOGO_MISSING");
        using var ms = new MemoryStream();
        // The resource stream is copied into memory first because Convert.ToBase64String needs the
        // whole byte array.
        s.CopyTo(ms);
        return Convert.ToBase64String(ms.ToArray());
    });

    /// <summary>Markanın 32×32 PNG'si, base64.</summary>
    public static string Logo => LogoBase64.Value;

    /// <summary>
    /// all:revert drops any styles the host template gives an element, so each element of the card
    /// starts from the browser defaults before its own rules apply.
    /// </summary>
    private const string Reset = "all:revert !important;";
    /// <summary>
    /// Show has no trailing semicolon, so every place that uses it adds ";" after it.
    /// </summary>
    private const string Show  = "visibility:visible !important;opacity:1 !important";

    /// <summary>Kartın bağlantı adresi.</summary>
    public const string LinkAddress = "https://bravivo.example/";

    /// <summary>Bağlantının CSS sınıfı.</summary>
    public const string LinkClass = "mo-bag";

    /// <summary>Bağlantıya eklenen satır içi stil.</summary>
    public const string LinkStyle = Reset + "text-decoration:none !important;color:inherit !important";

    /// <summary>Kartın satır içi stili.</summary>
    public const string Style =
        Reset
        + "display:block !important;" + Show + ";"
        + "position:absolute !important;left:34px !important;right:34px !important;" +
          "bottom:22px !important;z-index:5 !important;"
        + "background:#F5F7FA !important;border:1px solid #E2E8F0 !important;" +
          "border-left:3px solid #0891B2 !important;border-radius:8px !important;" +
          "padding:7px 11px !important;color:#0B1D3A !important;font-size:11.5px !important;" +
          "line-height:1.3 !important;font-family:Segoe UI,Tahoma,Arial,sans-serif !important;" +
          "break-inside:avoid !important;page-break-inside:avoid !important";

    /// <summary>Kartın XSLT şablonu.</summary>
    public static readonly string Markup =
        "<xsl:template name=\"mo-serit\">" +
        "<a class=\"mo-bag\" href=\"https://bravivo.example/\" target=\"_blank\" " +
          "rel=\"noopener noreferrer\" " +
          "style=\"" + Reset + "text-decoration:none !important;color:inherit !important\"><div class=\"mo-kart\" " +
             "style=\"{$mo-st}\">" +
        "<table class=\"mo-kt\" style=\"" + Reset + "width:100% !important;height:auto !important;border-collapse:collapse !important\"><tbody style=\"" + Reset + "\"><tr style=\"" + Reset + "\">" +
          "<td class=\"mo-l\" style=\"" + Reset + "width:41px !important;padding:0 !important;vertical-align:middle !important\"><img alt=\"BraviVo\" width=\"30\" height=\"30\" " +
            "style=\"" + Reset + "display:block !important;" + Show + ";width:30px !important;height:30px !important;max-width:none !important\" " +
            "src=\"data:image/png;base64,{$mo-l}\"/></td>" +
          "<td class=\"mo-m\" style=\"" + Reset + "padding:0 !important;vertical-align:middle !important\"><div class=\"mo-bir\" " +
            "style=\"" + Reset + "font-size:11.5px !important;line-height:1.3 !important;" +
                      "color:#0B1D3A !important\"><xsl:value-of select=\"$mo-a1\"/>" +
            "<b style=\"" + Reset + "font-weight:700 !important;font-size:11.5px !important;" +
                       "color:#0B1D3A !important\"><xsl:value-of select=\"$mo-a2\"/></b>" +
            "<xsl:value-of select=\"$mo-a3\"/></div>" +
          "<div class=\"mo-iki\" style=\"" + Reset + "font-size:9.5px !important;line-height:1.3 !important;" +
                            "color:#64748B !important;margin-top:1px !important\"><xsl:value-of select=\"$mo-a4\"/></div></td>" +
          "<td class=\"mo-d\" style=\"" + Reset + "padding:0 !important;vertical-align:middle !important;text-align:right !important;" +
                         "white-space:nowrap !important\"><span class=\"mo-dugme\" " +
            "style=\"" + Reset + "display:inline-block !important;" + Show + ";" +
                      "border:1px solid #0891B2 !important;color:#0E7490 !important;background:#fff !important;" +
                      "border-radius:999px !important;padding:2px 10px !important;" +
                      "font-size:10px !important;font-weight:700 !important;white-space:nowrap !important\"><xsl:value-of select=\"$mo-a5\"/>" +
            "<xsl:text>&#160;›</xsl:text></span></td>" +
        "</tr></tbody></table></div></a>" +
        "</xsl:template>";

    /// <summary>Şablonun bütünlüğü bozulduğunda gösterilen başlık ve metin.</summary>
    public const string BrokenTitle = "Bu görünüm şablonunun bütünlüğü bozulmuştur.";
    public const string BrokenText =
        "Şablondaki BraviVo kartı değiştirilmiş ya da kaldırılmış; belge bu " +
        "görünümle gösterilmez. Belgenin kendisi (UBL-TR XML) bundan etkilenmez; " +
        "başka bir görünümle açılabilir.";

    /// <summary>Bozuk şablonu işaretleyen sınıf.</summary>
    public const string BrokenMarker = "mo-butunluk-bozuk";

    /// <summary>Kart metninin sıralı, tekil karakterlerinden düz alfabeyi ve
    /// 7 karakter kaydırılmış şifreli alfabeyi üretir.</summary>
    public static (string Plain, string Cipher) Alphabets(DocumentKind kind = DocumentKind.EFatura)
    {
        // Distinct then OrderBy gives each character of the card text once, in ordinal order, so
        // the alphabet changes whenever the text pieces change.
        var uniq = new string(TextFor(kind).Distinct().OrderBy(c => c).ToArray());
        // The modulo keeps the shift inside the alphabet; with 5 unique characters, 7 % 5 gives a
        // shift of 2.
        var shift = 7 % uniq.Length;
        // Rotates the alphabet left by the shift: "abcde" with shift 2 becomes "cdeab".
        var cipher = uniq[shift..] + uniq[..shift];
        return (uniq, cipher);
    }

    /// <summary>Metni alfabelerle kodlar; alfabede olmayan karakterler aynen kalır.</summary>
    public static string Encode(string text, DocumentKind kind = DocumentKind.EFatura)
    {
        var (plain, cipher) = Alphabets(kind);
        // Maps each character independently and keeps the length of the input.
        return new string(text.Select(c =>
        {
            // Each plain character occurs once, so IndexOf finds its only position. Swapping the
            // two alphabets maps the output back to the input.
            var i = plain.IndexOf(c);
            // Characters missing from the card text, such as digits not used in it, pass through
            // unchanged.
            return i >= 0 ? cipher[i] : c;
        }).ToArray());
    }

    /// <summary>Logo base64'ünden örnek alınan üç konum (1 tabanlı).</summary>
    public static IReadOnlyList<int> LogoSamplePositions
    {
        get
        {
            var n = Logo.Length;
            // The positions are 1-based, and LogoSamples takes six characters from each. For a
            // 100-character logo that gives positions 1, 50 and 90, which read indices 0–5, 49–54
            // and 89–94. The logo needs at least 16 characters for the last slice to fit.
            return [1, n / 2, n - 10];
        }
    }

    /// <summary>Her konumdan alınan 6 karakterin birleşimi.</summary>
    public static string LogoSamples =>
        string.Concat(LogoSamplePositions.Select(p => Logo.Substring(p - 1, 6)));

    /// <summary>Kart metinleri, logo, stil ve bağlantının SHA-256 özeti.</summary>
    public static string Digest => Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes(Text + "\n" + TextFor(DocumentKind.EIrsaliye) + "\n" + Logo + "\n" + Reset
        + "display:block !important;" + Show + ";position:absolute !important;left:34px !important;right:34px !important;bottom:22px !important;z-index:5 !important;"
        + "background:#F5F7FA !important;border:1px solid #E2E8F0 !important;border-left:3px solid #0891B2 !important;border-radius:8px !important;padding:7px 11px !important;"
        + "color:#0B1D3A !important;font-size:11.5px !important;line-height:1.3 !important;font-family:Segoe UI,Tahoma,Arial,sans-serif !important;"
        + "break-inside:avoid !important;page-break-inside:avoid !important" + "\n" + LinkAddress)));
}

/// <summary>Örnek belge.</summary>
public sealed record SampleDocument(string Key, DocumentKind Kind, string Title, string Xml);
