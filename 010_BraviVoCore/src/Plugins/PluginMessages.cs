/*
 * Defines the closed set of plugin protocol message types and, for each one, which side may send
 * it, whether it may carry a body, and the typed fields it allows. IsKind checks a JSON value
 * against a field kind, MayBeSentBy checks the sender direction, and IsSafeLog applies stricter
 * rules to "gunluk" log messages. StageNames lists the stage names that are recognised.
 */
using System.Text.Json;

namespace BraviVo.Core.Plugins;

public static partial class PluginMessages
{
    // v1 mesaj tipleri (Plugins §14.3, set KAPALI)
    public const string Hello = "merhaba", HelloReply = "merhaba_yanit", Accept = "kabul", Ready = "hazir",
        Request = "istek", Response = "yanit", Capability = "yetenek", CapabilityReply = "yetenek_yanit",
        Event = "olay", Log = "gunluk", Heartbeat = "nabiz", Stage = "asama";

    /// <summary>
    /// Field kinds; IsKind maps each one to the JSON value kinds it accepts, and JSON null never
    /// matches.
    /// </summary>
    public enum Kind { Str, Int, Bool, Obj, Arr }
    public sealed record Field(string Name, Kind Kind, bool Required, int Max = 256);
    /// <summary>
    /// Sender is the only side allowed to send this type, except for Heartbeat; AllowBody says
    /// whether the message may carry a body.
    /// </summary>
    public sealed record Def(PluginSender Sender, bool AllowBody, params Field[] Fields);

    /// <summary>
    /// These helpers make fields required unless req is false.
    /// </summary>
    private static Field S(string n, bool req = true, int max = 256) => new(n, Kind.Str, req, max);
    private static Field I(string n, bool req = true) => new(n, Kind.Int, req);
    private static Field O(string n, bool req = true) => new(n, Kind.Obj, req);

    /// <summary>
    /// A log may hold at most 16 fields, and each field name may be at most 32 characters, which is
    /// tighter than the 64 the value pattern allows.
    /// </summary>
    private const int LogMaxFields = 16, LogMaxFieldNameLen = 32;

    /// <summary>'gunluk' biçimi:
    ///  - `kod`: BÜYÜK SNAKE_CASE (ör. `PIPELINE_FAIL`);
    ///  - alan ADI ve string alan DEĞERİ: en çok 64 ascii harf/rakam/altçizgi/nokta/tire.</summary>
    [System.Text.RegularExpressions.GeneratedRegexAttribute("\\A[A-Z][A-Z0-9_]{1,47}\\z", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex LogCodePattern();
    /// <summary>
    /// Allows an empty string, so an empty field value passes.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegexAttribute("\\A[A-Za-z0-9_.\\-]{0,64}\\z", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex LogValuePattern();

    /// <summary>
    /// Accepts only a "gunluk" message whose code and optional field map meet the log format; any
    /// other message type returns false.
    /// </summary>
    public static bool IsSafeLog(PluginMessage m)
    {
        if (m.Type != Log) return false;
        // A missing or non-string "kod" becomes "" and fails; the pattern needs an upper-case
        // letter first and 2 to 48 characters in all, so "PIPELINE_FAIL" passes and "Fail" fails.
        if (!LogCodePattern().IsMatch(m.Str("kod") ?? "")) return false;
        // A log with no field map is valid.
        if (!m.Fields.TryGetValue("alanlar", out var alanlar)) return true;
        int count = 0;
        // Relies on "alanlar" being a JSON object, as the Obj kind in the Log definition requires.
        foreach (var prop in alanlar.EnumerateObject())
        {
            // The count is increased before the check, so the 17th property fails the whole log.
            if (++count > LogMaxFields || prop.Name.Length > LogMaxFieldNameLen || !LogValuePattern().IsMatch(prop.Name)) return false;
            // String values must match the pattern, and numbers and booleans pass as they are;
            // null, object and array values are rejected.
            var valueOk = prop.Value.ValueKind switch
            {
                JsonValueKind.String => LogValuePattern().IsMatch(prop.Value.GetString() ?? ""),
                JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => true,
                _ => false,
            };
            if (!valueOk) return false;
        }
        return true;
    }

    /// <summary>Tür → sender + alan sınırları (eklenti yanlış tarafın mesajını yollayamaz).
    /// Kapalı küme: tanımsız tipler kabul edilmez.</summary>
    public static readonly IReadOnlyDictionary<string, Def> Definitions = new Dictionary<string, Def>(StringComparer.Ordinal)
    {
        [Hello] = new(PluginSender.Host, false, I("surum"), S("nonce", max: 64), S("kimlik", max: 64), S("eklenti_surumu", max: 32)),
        [HelloReply] = new(PluginSender.Plugin, false, S("hmac", max: 64), I("pid")),
        [Accept] = new(PluginSender.Host, false, S("oturum", max: 64), O("db", req: false), O("baglam"), S("tema", max: 16),
            new("izinler", Kind.Arr, true)),
        [Ready] = new(PluginSender.Plugin, false, I("api_surumu"), I("saglik", req: false)),
        [Request] = new(PluginSender.Host, true, I("id"), S("yontem", max: 8), S("yol", max: 2048), O("basliklar", req: false)),
        [Response] = new(PluginSender.Plugin, true, I("id"), I("durum"), O("basliklar", req: false)),
        [Capability] = new(PluginSender.Plugin, true, I("id"), S("izin", max: 32), S("islem", max: 32),
            O("parametreler", req: false), S("eylem_jetonu", req: false, max: 128)),
        [CapabilityReply] = new(PluginSender.Host, true, I("id"), S("durum", max: 8), S("kod", req: false, max: 48), O("sonuc", req: false)),
        [Event] = new(PluginSender.Host, false, S("ad", max: 32), O("veri", req: false)),
        [Log] = new(PluginSender.Plugin, false, S("kod", max: 48), O("alanlar", req: false)),
        [Heartbeat] = new(PluginSender.Host, false),
        [Stage] = new(PluginSender.Plugin, false, S("ad", max: 32), S("kod", req: false, max: 48),
            new("mesgul", Kind.Bool, false)),
    };

    /// <summary>Heartbeat HER zaman meşru; diğer tipler yalnız tanımlı göndericiden gelebilir.</summary>
    public static bool MayBeSentBy(string type, PluginSender sender)
        => Definitions.TryGetValue(type, out var d) && (type == Heartbeat || d.Sender == sender);

    /// <summary>
    /// Ordinal and case-sensitive, so "Hazir" is not in the set.
    /// </summary>
    public static readonly IReadOnlySet<string> StageNames = new HashSet<string>(StringComparer.Ordinal)
        { "gecis", "depo-aciliyor", "hazir", "durdu", "is" };

    /// <summary>Alan şeması uygunluğu. <c>JsonValueKind.Null</c> bilerek kabul edilmez.</summary>
    public static bool IsKind(JsonElement e, Kind k) => k switch
    {
        Kind.Str => e.ValueKind == JsonValueKind.String,
        Kind.Int => e.ValueKind == JsonValueKind.Number && e.TryGetInt64(out _),
        Kind.Bool => e.ValueKind is JsonValueKind.True or JsonValueKind.False,
        Kind.Obj => e.ValueKind == JsonValueKind.Object,
        Kind.Arr => e.ValueKind == JsonValueKind.Array,
        _ => false,
    };
}
