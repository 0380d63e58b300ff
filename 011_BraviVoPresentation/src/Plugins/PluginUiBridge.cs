/*
 * Validates and dispatches JSON messages that a plugin's page sends to the host, and opens
 * external links the plugin asks for. Handle first checks the sending frame, the message size and
 * the envelope shape. A message that fails before a usable id is read is dropped without a reply
 * and counted in Ignored; any later failure gets a JSON refusal carrying the id. Each accepted
 * name then checks its parameters, permissions, running or foreground state and a per-name
 * one-minute rate limit before calling the UI services. The counters, the dirty flag and the rate
 * windows all belong to one plugin id.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using BraviVo.Core;
using BraviVo.Core.Plugins;

namespace BraviVo.Presentation.Plugins;

/// <summary>
/// Köprünün sözleşmesi: eklenti neyi isteyebilir.
/// </summary>
public sealed partial class PluginUiBridge(
    string pluginId,
    IPluginPermissionStore permissions,
    PluginUserActionTokens tokens,
    IPluginUiServices services,
    Func<string> theme,
    IDiagnosticLog? log = null,
    Func<DateTimeOffset>? now = null)
{
    /// <summary>
    /// The limit applies to UTF-8 bytes, not characters: 3000 two-byte Turkish letters make 6000
    /// bytes and still pass.
    /// </summary>
    public const int MaxMessageBytes = 8 * 1024;
    /// <summary>
    /// Each cap applies to its own bucket key in Allow. yardim_ac and belge_ac share the value 6
    /// but not a counter, and OpenExternal's baglanti bucket is separate from harici_ac.
    /// </summary>
    public const int ActionsPerMinute = 30;
    public const int NoticesPerMinute = 6;
    public const int DirtyPerMinute = 60;
    public const int DocumentsPerMinute = 6;
    public const int ExternalPerMinute = 6;

    private readonly IDiagnosticLog _log = log ?? new NullDiagnosticLog();
    private readonly Func<DateTimeOffset> _now = now ?? (() => DateTimeOffset.UtcNow);
    /// <summary>
    /// Accepted call times per bucket, keyed ordinally; entries are pruned lazily in Allow.
    /// </summary>
    private readonly Dictionary<string, Queue<DateTimeOffset>> _recent = new(StringComparer.Ordinal);

    /// <summary>
    /// The switch in Handle names every entry except yardim_ac, so its default branch runs only for
    /// yardim_ac.
    /// </summary>
    public static readonly IReadOnlySet<string> Names = new HashSet<string>(StringComparer.Ordinal)
    {
        "eylem", "bildirim", "gezin", "harici_ac", "tema_oku", "yardim_ac", "kirli", "belge_ac"
    };

    /// <summary>
    /// One lowercase letter followed by up to 31 lowercase letters, digits or underscores, so 1 to
    /// 32 characters. Unlike $, \z rejects a trailing newline.
    /// </summary>
    [GeneratedRegex(@"\A[a-z][a-z0-9_]{0,31}\z", RegexOptions.CultureInvariant)]
    private static partial Regex OperationPattern();

    /// <summary>
    /// 1 to 64 characters from lowercase letters, digits, colon, underscore, hyphen and dot,
    /// starting with a letter or digit. For example, help:intro-2 matches and -help does not.
    /// </summary>
    [GeneratedRegex(@"\A[a-z0-9][a-z0-9:_\-.]{0,63}\z", RegexOptions.CultureInvariant)]
    private static partial Regex KeyPattern();

    public int Refusals { get; private set; }
    public int Ignored { get; private set; }
    public int ExternalOpened { get; private set; }
    /// <summary>Sınıra takılan ya da kabul edilmeyen adresler.</summary>
    public int ExternalRefused { get; private set; }

    /// <summary>
    /// Eklentinin istediği onaylı adresi tarayıcıda açar; kullanıcı başlatmadıysa reddedilir.
    /// Hata kodunu ya da açıldıysa null döndürür.
    /// </summary>
    public string? OpenExternal(string url, bool userInitiated)
    {
        // The rate slot is taken only after the user, URL and permission checks pass, so refusals
        // from those checks leave the budget untouched. A failed services.OpenExternal call still
        // uses up a slot.
        if (!userInitiated) return RefuseLink("EKLENTI_BAGLANTI_KULLANICI");
        if (!PluginExternalLinkPolicy.IsAllowed(url)) return RefuseLink("EKLENTI_BAGLANTI_REDDI");
        if (!permissions.IsGranted(pluginId, "baglanti.ac"))
        {
            services.ExternalLinkOff(pluginId);
            return RefuseLink("EKLENTI_IZIN_YOK");
        }
        if (!Allow("baglanti", ExternalPerMinute)) return RefuseLink("EKLENTI_HIZ_SINIRI");
        if (!services.OpenExternal(pluginId, url)) return RefuseLink("EKLENTI_BAGLANTI_ACILAMADI");

        ExternalOpened++;
        _log.Write(DiagnosticLevel.Info, "eklenti:" + pluginId, "BAGLANTI_ACILDI");
        return null;
    }

    /// <summary>
    /// The code is logged and also returned as-is, so callers compare against the same strings that
    /// appear in the log.
    /// </summary>
    private string RefuseLink(string code)
    {
        ExternalRefused++;
        _log.Write(DiagnosticLevel.Warning, "eklenti:" + pluginId, code);
        return code;
    }

    /// <summary>Eklenti kapandı: bekleyen simgeler düşer.</summary>
    public void Close() => tokens.Drop(pluginId);

    /// <summary>Eklentinin bildirdiği belge durumu (geçici, belgeyi saklamaz).</summary>
    public bool IsDirty { get; private set; }

    /// <summary>Eklentinin belgesi boşaltıldı (belge aç ya da yeni belge açılırken çağrılır).</summary>
    public void NewDocument()
    {
        // Unlike the kirli message, which notifies only on a change, this always reports false,
        // even when the document is already clean.
        IsDirty = false;
        services.DirtyChanged(pluginId, false);
    }

    /// <summary>Pusula temayı değiştirince eklentiye yansıtmak için gönderilecek olay cümlesi.</summary>
    public string ThemeEvent(string theme) => JsonSerializer.Serialize(new { v = 1, ad = "tema", p = new { tema = theme } });

    /// <summary>Bir sayfa iletisi geldi; cevabı (gerekirse) dönderir. Kaynak kapısı başlıkta.</summary>
    public string? Handle(string messageJson, string sourceUrl, bool mainFrame)
    {
        // The source is checked before anything is read, so messages from subframes or other pages
        // are dropped unparsed.
        if (!mainFrame || !PluginUiPolicy.IsOwn(sourceUrl, pluginId))
        {
            Drop("EKLENTI_KOPRU_KAYNAK");
            return null;
        }
        // A null message is dropped like an oversized one, so parsing never sees more than 8 KiB.
        if (messageJson is null || Encoding.UTF8.GetByteCount(messageJson) > MaxMessageBytes)
        {
            Drop("EKLENTI_KOPRU_BICIM");
            return null;
        }
        long id;
        string name;
        JsonElement parameters;
        try
        {
            // Deeper nesting and duplicate properties both make parsing throw JsonException, which
            // the catch below drops.
            using var document = JsonDocument.Parse(messageJson, new JsonDocumentOptions
            {
                MaxDepth = 4,
                AllowDuplicateProperties = false
            });
            var root = document.RootElement;
            // Envelope rule: an object with no keys beyond v, id, ad and p; v exactly 1; id a
            // whole number from 1 to 2^53 − 1; ad a string. For example,
            // {"v":1,"id":0,"ad":"tema_oku"} is dropped because id is below 1.
            if (root.ValueKind != JsonValueKind.Object
                || root.EnumerateObject().Any(p => p.Name is not ("v" or "id" or "ad" or "p"))
                || !root.TryGetProperty("v", out var version) || version.ValueKind != JsonValueKind.Number
                || !version.TryGetInt32(out var v) || v != 1
                || !root.TryGetProperty("id", out var idElement) || idElement.ValueKind != JsonValueKind.Number
                || !idElement.TryGetInt64(out id) || id < 1L || id > 9007199254740991L
                || !root.TryGetProperty("ad", out var nameElement) || nameElement.ValueKind != JsonValueKind.String)
            {
                Drop("EKLENTI_KOPRU_BICIM");
                return null;
            }

            name = nameElement.GetString() ?? "";
            // Clone copies the element out of the document, which is disposed when the using block
            // ends. A missing p leaves default, whose ValueKind is Undefined.
            parameters = root.TryGetProperty("p", out var parameterElement)
                ? parameterElement.Clone() : default;
            // The id is known from here on, so a non-object p gets a refusal reply rather than a
            // silent drop.
            if (parameters.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Object))
            {
                return Refuse(id, "EKLENTI_KOPRU_BICIM");
            }
        }
        catch (JsonException)
        {
            Drop("EKLENTI_KOPRU_BICIM");
            return null;
        }

        if (!Names.Contains(name)) return Refuse(id, "EKLENTI_KOPRU_REDDI");

        switch (name)
        {
            case "eylem":
            {
                var p = new CapabilityParameters(parameters, ["islem"]);
                var operation = p.Str("islem", 32, true,
                    s => OperationPattern().IsMatch(s));
                if (!p.Ok || operation is null) return Refuse(id, "EKLENTI_PARAMETRE");

                // An operation qualifies only if some catalog spec defines it with
                // NeedsUserAction. Permission through any one of those specs is enough; the plugin
                // must then be in the foreground and within 30 per minute before a token is
                // minted.
                var specs = PluginPermissionCatalog.Specs.Values
                    .Where(s => s.Find(operation) is { NeedsUserAction: true }).ToList();
                if (specs.Count == 0) return Refuse(id, "EKLENTI_ISLEM_YOK");
                if (!specs.Any(s => permissions.IsGranted(pluginId, s.Code))) return Refuse(id, "EKLENTI_IZIN_YOK");
                if (!services.IsForeground(pluginId)) return Refuse(id, "EKLENTI_ARKA_PLAN");
                if (!Allow("eylem", ActionsPerMinute)) return Refuse(id, "EKLENTI_HIZ_SINIRI");

                return Done(id, new { simge = tokens.Mint(pluginId, operation) });
            }
            case "bildirim":
            {
                var p = new CapabilityParameters(parameters, ["kod", "sayi"]);
                var key = p.Str("kod", 32, true, s => OperationPattern().IsMatch(s));
                var count = p.ReadLong("sayi", 0, 1_000_000, required: false) ?? 0;
                if (!p.Ok || key is null) return Refuse(id, "EKLENTI_PARAMETRE");

                // bildirim needs only a running plugin, not one in the foreground.
                if (!permissions.IsGranted(pluginId, "bildirim.goster")) return Refuse(id, "EKLENTI_IZIN_YOK");
                if (!services.IsRunning(pluginId)) return Refuse(id, "EKLENTI_CALISMIYOR");
                if (!Allow("bildirim", NoticesPerMinute)) return Refuse(id, "EKLENTI_HIZ_SINIRI");

                services.Notify(pluginId, key, (int)count);
                return Done(id, null);
            }
            case "gezin":
            {
                var p = new CapabilityParameters(parameters, ["menu"]);
                var nav = p.Str("menu", 40, true, s => KeyPattern().IsMatch(s));
                if (!p.Ok || nav is null) return Refuse(id, "EKLENTI_PARAMETRE");
                if (!services.IsRunning(pluginId)) return Refuse(id, "EKLENTI_CALISMIYOR");
                if (!services.Navigate(pluginId, nav)) return Refuse(id, "EKLENTI_KOPRU_REDDI");
                return Done(id, null);
            }
            case "harici_ac":
            {
                var p = new CapabilityParameters(parameters, ["adres"]);
                var address = p.Str("adres", 64, true, s => KeyPattern().IsMatch(s));
                if (!p.Ok || address is null) return Refuse(id, "EKLENTI_PARAMETRE");
                if (!services.IsForeground(pluginId)) return Refuse(id, "EKLENTI_ARKA_PLAN");
                if (!Allow("harici_ac", ExternalPerMinute)) return Refuse(id, "EKLENTI_HIZ_SINIRI");
                // adres must match KeyPattern, so a full URL containing a slash is refused with
                // EKLENTI_PARAMETRE before OpenOfficial is reached.
                if (!services.OpenOfficial(pluginId, address)) return Refuse(id, "EKLENTI_KOPRU_REDDI");
                return Done(id, null);
            }
            case "tema_oku":
            {
                var p = new CapabilityParameters(parameters, []);
                if (!p.Ok) return Refuse(id, "EKLENTI_PARAMETRE");
                // Sade okuma, izin gerekmez.
                return Done(id, new { tema = theme() });
            }
            case "kirli":
            {
                var p = new CapabilityParameters(parameters, ["kirli"]);
                var dirty = p.Bool("kirli", true);
                if (!p.Ok || dirty is null) return Refuse(id, "EKLENTI_PARAMETRE");
                // The slot is taken even when the value is unchanged, but DirtyChanged fires only
                // on a real change: two kirli true messages in a row give one notification.
                if (!Allow("kirli", DirtyPerMinute)) return Refuse(id, "EKLENTI_HIZ_SINIRI");

                if (IsDirty != dirty.Value)
                {
                    IsDirty = dirty.Value;
                    services.DirtyChanged(pluginId, IsDirty);
                }
                return Done(id, null);
            }
            case "belge_ac":
            {
                var p = new CapabilityParameters(parameters, ["belge", "bolum"]);
                // belge must be accepted by PluginUiPolicy.DocumentFile. Giving bolum with any
                // document other than kilavuz refuses the whole message.
                var document = p.Str("belge", 16, true,
                    s => PluginUiPolicy.DocumentFile(s) is not null);
                var section = p.Str("bolum", 64, false, s => KeyPattern().IsMatch(s));
                // Bölüm yalnız kılavuzda geçerlidir.
                if (!p.Ok || document is null || (section is not null && document != "kilavuz"))
                {
                    return Refuse(id, "EKLENTI_PARAMETRE");
                }
                if (!services.IsForeground(pluginId)) return Refuse(id, "EKLENTI_ARKA_PLAN");
                if (!Allow("belge_ac", DocumentsPerMinute)) return Refuse(id, "EKLENTI_HIZ_SINIRI");
                if (!services.OpenDocument(pluginId, document, section)) return Refuse(id, "EKLENTI_BELGE_YOK");
                return Done(id, null);
            }
            default:
            {
                // Reached only for yardim_ac. It takes no parameters and uses the
                // DocumentsPerMinute value under its own bucket.
                var p = new CapabilityParameters(parameters, []);
                if (!p.Ok) return Refuse(id, "EKLENTI_PARAMETRE");
                // Yardimci eylemler: yardim_ac.
                if (!services.IsForeground(pluginId)) return Refuse(id, "EKLENTI_ARKA_PLAN");
                if (!Allow("yardim_ac", DocumentsPerMinute)) return Refuse(id, "EKLENTI_HIZ_SINIRI");
                services.OpenHelp(pluginId);
                return Done(id, null);
            }
        }
    }

    /// <summary>
    /// Entries at least a minute old are removed, then the call passes if fewer than perMinute
    /// remain. With a cap of 6 and calls at 0s, 10s … 50s, a seventh call at 55s is refused and not
    /// recorded. A call at 60s passes because the 0s entry has expired.
    /// </summary>
    private bool Allow(string name, int perMinute)
    {
        var at = _now();
        if (!_recent.TryGetValue(name, out var window)) window = _recent[name] = [];
        while (window.Count > 0 && at - window.Peek() >= TimeSpan.FromMinutes(1)) window.Dequeue();
        if (window.Count >= perMinute) return false;
        window.Enqueue(at);
        return true;
    }

    private void Drop(string code)
    {
        Ignored++;
        _log.Write(DiagnosticLevel.Warning, "eklenti:" + pluginId, code);
    }

    /// <summary>
    /// Produces, for example, {"v":1,"id":7,"durum":"red","kod":"EKLENTI_IZIN_YOK"}.
    /// </summary>
    private string Refuse(long id, string code)
    {
        Refusals++;
        _log.Write(DiagnosticLevel.Warning, "eklenti:" + pluginId, code);
        return JsonSerializer.Serialize(new { v = 1, id, durum = "red", kod = code });
    }

    /// <summary>
    /// When there is no result, sonuc is left out entirely rather than sent as null.
    /// </summary>
    private static string Done(long id, object? result) => result is null
        ? JsonSerializer.Serialize(new { v = 1, id, durum = "tamam" })
        : JsonSerializer.Serialize(new { v = 1, id, durum = "tamam", sonuc = result });
}
