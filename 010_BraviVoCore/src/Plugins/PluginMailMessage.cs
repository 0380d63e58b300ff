using System.Text.Json;
using System.Text.RegularExpressions;

namespace BraviVo.Core.Plugins;

/// <summary>Eklentinin e-posta isteginin sinirlari ve alan denetimi.</summary>
public static partial class PluginMailMessage
{
    public const int MaxAttachments = 10;
    public const int MaxSubject = 200;
    public const int MaxText = 200000;
    public const int MaxHtml = 1000000;
    public const int MaxName = 200;
    static readonly HashSet<string> Keys = new(StringComparer.Ordinal)
        { "alici", "konu", "metin", "html", "ekler", "yanitAdresi" };
    /// <summary>Bir ekin izinli anahtarlari.</summary>
    static readonly HashSet<string> AttachmentKeys = new(StringComparer.Ordinal) { "ad", "tur", "veriB64" };
    /// <summary>
    /// A lowercase type/subtype, each part starting with a letter or digit and up to 64 characters
    /// long, with no parameters allowed.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("\\A[a-z0-9][a-z0-9.+-]{0,63}/[a-z0-9][a-z0-9.+-]{0,63}\\z", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial Regex ContentType();

    /// <summary>Istege bagli metin alani: yoksa ya da null ise bos dize; metin degilse ya da
    /// tavani asiyorsa null.</summary>
    static string? Text(JsonElement o, string name, int max)
    {
        // An absent field and a JSON null are both treated as empty, so optional fields need no
        // key.
        if (!o.TryGetProperty(name, out var e) || e.ValueKind == JsonValueKind.Null) return "";
        // Null means a rejected request, which callers must keep apart from an empty string.
        if (e.ValueKind != JsonValueKind.String) return null;
        var s = e.GetString()!;
        // The limit counts UTF-16 code units, not bytes.
        return s.Length <= max ? s : null;
    }
}
