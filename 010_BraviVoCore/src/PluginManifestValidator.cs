/*
 * Checks a plugin manifest supplied as raw UTF-8 JSON bytes and turns it into a PluginManifest, or
 * into a failed PluginManifestResult carrying an error code and detail. Parse rejects bad size, a
 * BOM, invalid UTF-8 and malformed JSON, then hands the root element to Reader. Reader walks the
 * fields in a fixed order through Obj wrappers. Each Obj records the keys it has read, and its
 * Done call turns any leftover key into an "unknown field" error. Every rule violation is thrown
 * as PluginManifestException, and Parse converts it back into a result, so callers see no
 * exception for a rejected manifest.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using BraviVo.Core.Plugins;

namespace BraviVo.Core;

/// <summary>
/// Manifest yalnız bu okuyucudan geçer: bilinmeyen alan, eksik alan ya da
/// izinsiz yetenek kurulumu durdurur.
/// </summary>
public static partial class PluginManifestValidator
{
    /// <summary>
    /// Upper bound checked in Parse before any decoding; 65,536 bytes is accepted and 65,537 is
    /// refused with detail "boyut".
    /// </summary>
    public const int MaxManifestBytes = 65_536;
    /// <summary>
    /// Passed to JsonDocumentOptions, so a manifest nested deeper than eight levels fails during
    /// parsing and is reported as a JSON error.
    /// </summary>
    public const int MaxDepth = 8;
    /// <summary>
    /// The "yayinci" field must equal this value exactly (ordinal string equality), otherwise
    /// EKLENTI_YAYINCI.
    /// </summary>
    public const string Publisher = "BraviVo";
    /// <summary>
    /// The only component name accepted in "bilesen" when the runtime kind is node.
    /// </summary>
    public const string NodeComponent = "pusula-node";
    /// <summary>
    /// Applies only to sqlite plugins, whose data name is "yerel_" plus the id; a 25-character id
    /// gives a 31-character name.
    /// </summary>
    public const int MaxLocalIdLength = 25;
    /// <summary>
    /// Default set of plugin API numbers that Parse uses when the caller passes none.
    /// </summary>
    public static readonly IReadOnlySet<int> SupportedApis = new HashSet<int> { 1 };

    /// <summary>
    /// Compared ordinally against the whole id, so only exact matches are refused; "pusula-ek"
    /// passes while "pusula" gives EKLENTI_KIMLIK_AYRILMIS.
    /// </summary>
    public static readonly IReadOnlySet<string> ReservedIds = new HashSet<string>(StringComparer.Ordinal)
    {
        "pusula", "core", "pg", "sistem", "eklenti", "agrus", "bravivo", "gizli",
    };

    /// <summary>
    /// PostgreSQL schema names a plugin may not claim; the "pg_" prefix is refused separately in
    /// ReadData.
    /// </summary>
    public static readonly IReadOnlySet<string> ReservedSchemas = new HashSet<string>(StringComparer.Ordinal)
    {
        "public", "pusula", "sistem", "core", "agrus", "information_schema",
    };

    /// <summary>
    /// A code must be listed here and also be in the available set. Codes listed here but absent
    /// from the available set, such as "gib.oku", fail with EKLENTI_IZIN_KULLANILAMAZ instead of
    /// EKLENTI_IZIN_BILINMIYOR.
    /// </summary>
    public static readonly IReadOnlyList<string> KnownPermissions =
    [
        "bildirim.goster", "klasor.oku", "klasor.yaz", "dosya.ice_al", "dosya.disa_ver",
        "eposta.gonder", "gib.oku", "kart.durum", "arkaplan.calis", "belge.yazdir", "gizli.sakla",
        "yedek.buyuk", "yedek.klasor", "baglanti.ac",
    ];

    /// <summary>Evrensel olarak destekli izinler — her zaman.</summary>
    private static readonly IReadOnlySet<string> AllAvailable = new HashSet<string>(StringComparer.Ordinal)
    {
        "bildirim.goster", "klasor.oku", "klasor.yaz", "dosya.ice_al", "dosya.disa_ver",
        "arkaplan.calis", "belge.yazdir", "gizli.sakla",
        "yedek.buyuk", "yedek.klasor", "baglanti.ac", "eposta.gonder",
    };

    /// <summary>
    /// Computed once at type initialisation: AllAvailable minus every code in
    /// PluginDeferredPermissions.Codes.
    /// </summary>
    private static readonly IReadOnlySet<string> ShippedAvailable = AllAvailable
        .Where(c => !PluginDeferredPermissions.Codes.Contains(c))
        .ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Re-evaluated on each access, so the Enabled flag is read at the time Parse takes its
    /// default.
    /// </summary>
    public static IReadOnlySet<string> AvailablePermissions =>
        PluginDeferredPermissions.Enabled ? AllAvailable : ShippedAvailable;

    /// <summary>
    /// Expected set of "agrus_kurallari" values; ReadData compares both lists sorted, so the order
    /// inside the manifest does not matter.
    /// </summary>
    public static readonly IReadOnlyList<string> AgrusRules = ["uuid", "surum", "office_id", "rls"];

    public static readonly IReadOnlyList<string> RemovalChoices = ["sor", "sakla", "sil"];
    public static readonly IReadOnlyList<string> MaintenanceIntervals = ["acilista", "gunluk"];

    public static PluginManifestResult Parse(
        ReadOnlySpan<byte> bytes,
        IReadOnlySet<string>? icons = null,
        IReadOnlySet<int>? supportedApis = null,
        IReadOnlySet<string>? availablePermissions = null)
    {
        // Null arguments fall back to the built-in sets, which lets tests or hosts inject other
        // API or permission sets.
        supportedApis ??= SupportedApis;
        availablePermissions ??= AvailablePermissions;
        // An empty input is refused the same way as an oversized one.
        if (bytes.Length == 0 || bytes.Length > MaxManifestBytes)
            return Fail("EKLENTI_MANIFEST_GECERSIZ", "boyut");
        if (bytes.StartsWith("\uFEFF"u8))
            return Fail("EKLENTI_MANIFEST_GECERSIZ", "BOM yok olmalı");
        try
        {
            // The decoded string is discarded; the call only makes invalid UTF-8 throw, and that
            // exception derives from ArgumentException, so the filter below reports it as a JSON
            // failure.
            new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(bytes);
            // JsonDocument.Parse needs memory rather than a span, hence the copy. Duplicate keys,
            // comments and trailing commas are refused here, before any field is read.
            using var document = JsonDocument.Parse(bytes.ToArray(), new JsonDocumentOptions
            {
                MaxDepth = MaxDepth, AllowDuplicateProperties = false,
                CommentHandling = JsonCommentHandling.Disallow, AllowTrailingCommas = false,
            });
            // A fresh Reader is built for each call, so no state is shared between parses.
            return new Reader(icons, supportedApis, availablePermissions).Read(document.RootElement);
        }
        catch (PluginManifestException exc) { return Fail(exc.Code, exc.Detail); }
        catch (Exception exc) when (
            exc is JsonException or InvalidOperationException or ArgumentException
            or FormatException
        ) { return Fail("EKLENTI_MANIFEST_GECERSIZ", "JSON: " + exc.GetType().Name); }
    }

    /// <summary>
    /// Failed results always carry a null manifest, and the detail is the path plus the reason
    /// built in Obj.Bad.
    /// </summary>
    private static PluginManifestResult Fail(string code, string detail) =>
        new(false, code, detail, null);

    /// <summary>
    /// Same id rule Reader applies to "kimlik", exposed for callers; null gives false.
    /// </summary>
    public static bool IsPluginId(string? value) => value is not null && IdPattern().IsMatch(value);

    /// <summary>
    /// Accepts exactly the dependency range shape used in "bagimliliklar[].surum", such as
    /// "&gt;=1.0.0 &lt;2.0.0".
    /// </summary>
    public static bool IsVersionRange(string? value) => value is not null && RangePattern().IsMatch(value);

    /// <summary>
    /// One lowercase letter followed by 2 to 39 lowercase letters, digits or hyphens, 3 to 40
    /// characters in all: "ab-1" matches, "1ab" and "Ab" do not.
    /// </summary>
    [GeneratedRegex(@"\A[a-z][a-z0-9-]{2,39}\z", RegexOptions.CultureInvariant)]
    private static partial Regex IdPattern();

    /// <summary>
    /// Three numeric parts such as "1.2.3". The regex allows up to 16 characters, but callers cap
    /// the length at 14, so "1234.1234.123456" fails on length.
    /// </summary>
    [GeneratedRegex(@"\A[0-9]{1,4}\.[0-9]{1,4}\.[0-9]{1,6}\z", RegexOptions.CultureInvariant)]
    private static partial Regex VersionPattern();

    /// <summary>
    /// A lower and an upper bound separated by one space, for example "&gt;=1.0.0 &lt;2.0.0", which
    /// is 14 characters.
    /// </summary>
    [GeneratedRegex(@"\A>=[0-9]{1,4}\.[0-9]{1,4}\.[0-9]{1,6} <[0-9]{1,4}\.[0-9]{1,4}\.[0-9]{1,6}\z", RegexOptions.CultureInvariant)]
    private static partial Regex RangePattern();

    /// <summary>
    /// Two or three parts of one or two digits: "8.0" and "3.12.1" match, "3.123" does not.
    /// </summary>
    [GeneratedRegex(@"\A[0-9]{1,2}(\.[0-9]{1,2}){1,2}\z", RegexOptions.CultureInvariant)]
    private static partial Regex RuntimeVersionPattern();

    /// <summary>
    /// 3 to 31 characters starting with a lowercase letter; hyphens are not allowed, unlike ids.
    /// </summary>
    [GeneratedRegex(@"\A[a-z][a-z0-9_]{2,30}\z", RegexOptions.CultureInvariant)]
    private static partial Regex SchemaPattern();

    [GeneratedRegex(@"\A[a-z][a-z0-9_]{0,39}\z", RegexOptions.CultureInvariant)]
    private static partial Regex TableOrColumnPattern();

    /// <summary>
    /// Exactly one dot between two lowercase identifiers, such as "sema.tablo"; the overall length
    /// limit comes from the caller.
    /// </summary>
    [GeneratedRegex(@"\A[a-z][a-z0-9_]*\.[a-z][a-z0-9_]*\z", RegexOptions.CultureInvariant)]
    private static partial Regex DataObjectPattern();

    [GeneratedRegex(@"\Aselect\z", RegexOptions.CultureInvariant)]
    private static partial Regex SelectOnlyPattern();

    /// <summary>
    /// Each list element must be one of these four words; duplicates are caught later by the sorted
    /// comparison.
    /// </summary>
    [GeneratedRegex(@"\A(uuid|surum|office_id|rls)\z", RegexOptions.CultureInvariant)]
    private static partial Regex RulePattern();

    [GeneratedRegex(@"\A[a-z_][a-z0-9_]*(\.[a-z_][a-z0-9_]*)*\z", RegexOptions.CultureInvariant)]
    private static partial Regex ModulePattern();

    /// <summary>
    /// The first character cannot be a dot, slash or hyphen, which excludes "/x" and "../x". Later
    /// ".." segments such as "a/../b" still match, so callers also pass these values to
    /// ReleasePackage.IsSafeRelativePath.
    /// </summary>
    [GeneratedRegex(@"\A[A-Za-z0-9_][A-Za-z0-9_./-]*\z", RegexOptions.CultureInvariant)]
    private static partial Regex SafePathPattern();

    [GeneratedRegex(@"\A[A-Za-z0-9_][A-Za-z0-9_./-]*\.(exe|dll)\z", RegexOptions.CultureInvariant)]
    private static partial Regex ExecutablePattern();

    [GeneratedRegex(@"\A[A-Za-z0-9_][A-Za-z0-9_./-]*\.js\z", RegexOptions.CultureInvariant)]
    private static partial Regex ScriptPathPattern();

    [GeneratedRegex(@"\A[A-Za-z0-9_][A-Za-z0-9_./-]*\.html\z", RegexOptions.CultureInvariant)]
    private static partial Regex HtmlPathPattern();

    [GeneratedRegex(@"\A[A-Za-z0-9_][A-Za-z0-9_./-]*\.md\z", RegexOptions.CultureInvariant)]
    private static partial Regex MarkdownPathPattern();

    /// <summary>
    /// 2 to 24 characters, matching the length bounds Reader passes for menu ids.
    /// </summary>
    [GeneratedRegex(@"\A[a-z][a-z0-9-]{1,23}\z", RegexOptions.CultureInvariant)]
    private static partial Regex MenuIdPattern();

    [GeneratedRegex(@"\A[a-z][a-z0-9_-]{0,39}\z", RegexOptions.CultureInvariant)]
    private static partial Regex IconPattern();

    /// <summary>
    /// "#/" followed by 1 to 64 characters, 3 to 66 in all, which matches the length bounds used
    /// for "rota".
    /// </summary>
    [GeneratedRegex(@"\A#/[a-z0-9/-]{1,64}\z", RegexOptions.CultureInvariant)]
    private static partial Regex RoutePattern();

    /// <summary>
    /// Two or three parts of up to three digits, for example "1.0" or "2.10.3".
    /// </summary>
    [GeneratedRegex(@"\A[0-9]{1,3}(\.[0-9]{1,3}){1,2}\z", RegexOptions.CultureInvariant)]
    private static partial Regex LegalVersionPattern();

    internal sealed partial class PluginManifestException : Exception
    {
        /// <summary>
        /// Parse copies Code and Detail into the failed result.
        /// </summary>
        public string Code { get; }
        public string Detail { get; }
    }

    /// <summary>Her alanın okunduğu işaretlenir; kalan anahtar bilinmeyen alandır.</summary>
    private sealed class Obj
    {
        /// <summary>
        /// The object being read and its dotted path from the root, used in every error message.
        /// </summary>
        private readonly JsonElement _element;
        private readonly string _path;
        /// <summary>
        /// Names of the keys consumed so far. Has does not add to it, so a key that is only tested
        /// is still unknown when Done runs.
        /// </summary>
        private readonly HashSet<string> _used = new(StringComparer.Ordinal);

        public Obj(JsonElement element, string path)
        {
            // Also covers array items in Items, so an array element that is not an object fails
            // with its indexed path.
            if (element.ValueKind != JsonValueKind.Object)
                throw Bad(path, "nesne bekleniyordu");
            _element = element;
            _path = path;
        }

        /// <summary>
        /// Default code is the generic invalid-manifest code; specific rules pass their own code.
        /// </summary>
        public static PluginManifestException Bad(string path, string why, string code = "EKLENTI_MANIFEST_GECERSIZ") =>
            new(code, path + ": " + why);

        /// <summary>
        /// The root has an empty path, so top-level names appear bare and nested ones become
        /// "veri.saklama[0].gun".
        /// </summary>
        private string Where(string name) => _path.Length == 0 ? name : _path + "." + name;

        public bool Has(string name) => _element.TryGetProperty(name, out _);

        /// <summary>
        /// Shared by the typed readers. The key is marked used before the kind check, but a kind
        /// mismatch throws anyway.
        /// </summary>
        private JsonElement Take(string name, JsonValueKind kind)
        {
            if (!_element.TryGetProperty(name, out var value))
                throw Bad(Where(name), "alan yok");
            _used.Add(name);
            if (value.ValueKind != kind)
                throw Bad(Where(name), kind + " bekleniyordu");
            return value;
        }

        public string Text(string name, int min, int max, Regex? pattern = null, bool plain = false)
        {
            // Take has already ensured a JSON string, so the empty fallback only satisfies
            // nullability.
            var value = Take(name, JsonValueKind.String).GetString() ?? "";
            // Length counts UTF-16 code units, and the bounds are checked before the regex.
            if (value.Length < min || value.Length > max)
                throw Bad(Where(name), "uzunluk");
            if (pattern != null && !pattern.IsMatch(value))
                throw Bad(Where(name), "biçim");
            // Plain text refuses control characters, angle brackets and leading or trailing
            // whitespace: " Ad" and "A<b" both fail.
            if (plain && (value.Any(char.IsControl) || value.Contains('<') || value.Contains('>') || value != value.Trim()))
                throw Bad(Where(name), "denetim karakteri, < veya > olamaz");
            return value;
        }

        public string? OptText(string name, int min, int max, Regex? pattern = null)
        {
            return Has(name) ? Text(name, min, max, pattern) : null;
        }

        public int Int(string name, int min, int max)
        {
            var value = Take(name, JsonValueKind.Number);
            // A fractional value such as 1.5, or one beyond Int32, fails TryGetInt32 and gets the
            // same range error as an out-of-range integer.
            if (!value.TryGetInt32(out var number) || number < min || number > max)
                throw Bad(Where(name), "sayı aralığı " + min + ".." + max);
            return number;
        }

        /// <summary>
        /// The key must exist; an explicit JSON null gives null, and any other value goes through
        /// Int with its range.
        /// </summary>
        public int? NullableInt(string name, int min, int max)
        {
            if (!_element.TryGetProperty(name, out var raw))
                throw Bad(Where(name), "alan yok");
            if (raw.ValueKind == JsonValueKind.Null)
            {
                _used.Add(name);
                return null;
            }
            return Int(name, min, max);
        }

        public bool Bool(string name)
        {
            if (!_element.TryGetProperty(name, out var raw))
                throw Bad(Where(name), "alan yok");
            _used.Add(name);
            // Only literal true or false pass; strings such as "true" and the numbers 0 and 1 are
            // refused.
            if (raw.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                throw Bad(Where(name), "true/false bekleniyordu");
            return raw.GetBoolean();
        }

        /// <summary>
        /// An absent key gives the fallback; a present key must be a real boolean.
        /// </summary>
        public bool OptBool(string name, bool fallback) => Has(name) ? Bool(name) : fallback;

        public Obj Child(string name)
        {
            // The child keeps its own used-key set, so the caller must call Done on it separately.
            return new Obj(Take(name, JsonValueKind.Object), Where(name));
        }

        public Obj? OptChild(string name) => Has(name) ? Child(name) : null;

        public List<T> Items<T>(string name, int min, int max, Func<Obj, T> read)
        {
            var array = Take(name, JsonValueKind.Array);
            // The count is checked before any element is read, so an oversized array fails without
            // visiting its items.
            if (array.GetArrayLength() < min || array.GetArrayLength() > max)
                throw Bad(Where(name), "öğe sayısı " + min + ".." + max);
            var list = new List<T>();
            var index = 0;
            // Each element gets an indexed path such as "izinler[2]", and the callback decides
            // which keys it reads and when Done is called.
            foreach (var item in array.EnumerateArray())
                list.Add(read(new Obj(item, Where(name) + "[" + index++ + "]")));
            return list;
        }

        /// <summary>
        /// Elements are checked for string kind, non-empty length up to maxLength and pattern, and
        /// returned in input order.
        /// </summary>
        public List<string> Strings(string name, int min, int max, int maxLength, Regex pattern)
        {
            var array = Take(name, JsonValueKind.Array);
            if (array.GetArrayLength() < min || array.GetArrayLength() > max)
                throw Bad(Where(name), "öğe sayısı");
            var seen = new List<string>();
            foreach (var item in array.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.String)
                    throw Bad(Where(name), "metin bekleniyordu");
                var value = item.GetString()!;
                if (value.Length == 0 || value.Length > maxLength || !pattern.IsMatch(value))
                    throw Bad(Where(name), "biçim");
                seen.Add(value);
            }
            return seen;
        }

        /// <summary>
        /// Must run after every read of this object; a key never taken, including one only tested
        /// with Has, is reported as "bilinmeyen alan".
        /// </summary>
        public void Done()
        {
            foreach (var property in _element.EnumerateObject())
                if (!_used.Contains(property.Name))
                    throw Bad(Where(property.Name), "bilinmeyen alan");
        }
    }

    /// <summary>
    /// The icon set may be null, which skips the menu icon check. The API and permission sets are
    /// the resolved defaults or the caller's overrides.
    /// </summary>
    private sealed class Reader(
        IReadOnlySet<string>? icons,
        IReadOnlySet<int> apis,
        IReadOnlySet<string> available)
    {
        public PluginManifestResult Read(JsonElement root)
        {
            var document = new Obj(root, "");
            // Read over the full int range so any integer other than 1 gets
            // EKLENTI_MANIFEST_SURUMU. For example 2 gives that code, while 1.5 fails inside Int
            // with the generic code.
            if (document.Int("manifest_surumu", int.MinValue, int.MaxValue) != 1)
                throw Obj.Bad("manifest_surumu", "yalnız 1 desteklenir", "EKLENTI_MANIFEST_SURUMU");
            var id = document.Text("kimlik", 3, 40, IdPattern());
            if (ReservedIds.Contains(id))
                throw Obj.Bad("kimlik", "ayrılmış kimlik", "EKLENTI_KIMLIK_AYRILMIS");
            var name = document.Text("ad", 1, 40, plain: true);
            var summary = document.Text("ozet", 1, 140, plain: true);
            if (document.Text("yayinci", 1, 40) != Publisher)
                throw Obj.Bad("yayinci", "yalnız \"BraviVo\"", "EKLENTI_YAYINCI");
            var version = document.Text("surum", 5, 14, VersionPattern());
            var minPusula = document.Text("min_pusula", 5, 14, VersionPattern());
            var api = document.Int("eklenti_api", 1, 1000);
            // The range 1..1000 is checked first. A value inside it but missing from the supported
            // set, such as 2 with the default set, gives EKLENTI_API_DESTEKLENMIYOR.
            if (!apis.Contains(api))
                throw Obj.Bad("eklenti_api", "bu Pusula " + api + " sürümünü barındıramaz", "EKLENTI_API_DESTEKLENMIYOR");
            var runtimeTable = document.Child("calisma_zamani");
            var kind = runtimeTable.Text("tur", 1, 10);
            if (kind is not ("dotnet" or "python" or "node"))
                throw Obj.Bad("calisma_zamani.tur", "dotnet, python ya da node");
            var runtimeVersion = runtimeTable.Text("surum", 1, 10, RuntimeVersionPattern());
            string? component = null;
            string? minComponent = null;
            // For dotnet, "bilesen" and "min_bilesen" are never read, so if present they are
            // rejected by the Done below.
            if (kind is "python" or "node")
            {
                component = runtimeTable.Text("bilesen", 3, 40, IdPattern());
                if (kind == "node" && component != NodeComponent)
                    throw Obj.Bad("calisma_zamani.bilesen", "node için yalnız " + NodeComponent);
                minComponent = runtimeTable.Text("min_bilesen", 5, 14, VersionPattern());
            }
            runtimeTable.Done();
            var runtime = new PluginRuntime(kind, runtimeVersion, component, minComponent);
            // The id and runtime kind are passed on because the storage engine and the id length
            // limit depend on them.
            var data = ReadData(document.Child("veri"), id, kind);
            var dependencies = document.Items("bagimliliklar", 0, 4, ReadDependency);
            // Dependency ids must be unique under ordinal comparison, and none may equal the
            // plugin's own id.
            if (dependencies.Select(d => d.Id).Distinct(StringComparer.Ordinal).Count() != dependencies.Count)
                throw Obj.Bad("bagimliliklar", "yinelenen kimlik");
            if (dependencies.Any(d => d.Id == id))
                throw Obj.Bad("bagimliliklar", "eklenti kendine bağlanamaz");
            var permissions = document.Items("izinler", 0, 12, p =>
            {
                var code = p.Text("kod", 3, 30);
                // Known is checked before available, which selects between the two error codes;
                // the detail is the offending code itself.
                if (!KnownPermissions.Contains(code))
                    throw Obj.Bad("izinler.kod", code, "EKLENTI_IZIN_BILINMIYOR");
                if (!available.Contains(code))
                    throw Obj.Bad("izinler.kod", code + " bu sürümde yok", "EKLENTI_IZIN_KULLANILAMAZ");
                var required = p.Bool("zorunlu");
                var reason = p.Text("gerekce", 1, 120, plain: true);
                p.Done();
                return new PluginPermission(code, required, reason);
            });
            // Duplicates are detected after all items are read, so a repeated code fails here
            // rather than at its index.
            if (permissions.Select(p => p.Code).Distinct(StringComparer.Ordinal).Count() != permissions.Count)
                throw Obj.Bad("izinler", "yinelenen izin");
            // Read after permissions, though ReadEntry does not use them.
            var entry = ReadEntry(document.Child("giris"), kind);
            var lifecycleTable = document.Child("yasam_dongusu");
            var idle = lifecycleTable.Int("bosta_dk", 1, 120);
            var background = lifecycleTable.Bool("arka_planda");
            var memory = lifecycleTable.Int("bellek_mb", 128, 2048);
            lifecycleTable.Done();
            // The required permission only has to be listed; its "zorunlu" value is not considered
            // here.
            if (background && permissions.All(p => p.Code != "arkaplan.calis"))
                throw Obj.Bad("yasam_dongusu.arka_planda", "arkaplan.calis izni gerekir", "EKLENTI_IZIN_GEREKLI");
            var legalTable = document.Child("yasal");
            var notice = legalTable.Text("aydinlatma", 3, 120, MarkdownPathPattern());
            if (!ReleasePackage.IsSafeRelativePath(notice))
                throw Obj.Bad("yasal.aydinlatma", "güvenli göreli yol değil");
            var noticeVersion = legalTable.Text("aydinlatma_surumu", 1, 10, LegalVersionPattern());
            legalTable.Done();
            var trial = document.Bool("deneme");
            // Run last so every top-level key has had its chance to be marked used.
            document.Done();
            return new PluginManifestResult(true, "EKLENTI_MANIFEST_TAMAM", null, new PluginManifest(
                id, name, summary, version, minPusula, api,
                runtime, data, dependencies, permissions, entry,
                new PluginLifecycle(idle, background, memory),
                new PluginLegal(notice, noticeVersion), trial));
        }

        private static PluginData ReadData(Obj d, string id, string kind)
        {
            // "motor" is optional and defaults to PostgreSQL; a name that AppOpenings.Engine does
            // not map (null) is refused.
            var engine = d.Has("motor")
                ? AppOpenings.Engine(d.Text("motor", 1, 12)) ?? throw Obj.Bad("veri.motor", "postgresql ya da sqlite")
                : AppDataEngine.Postgresql;
            // The engine and runtime must pair: sqlite with node only, PostgreSQL with python or
            // dotnet only. A node plugin without "motor" therefore fails here.
            if ((engine == AppDataEngine.Sqlite) != (kind == "node"))
                throw Obj.Bad("veri.motor", "node yalnız sqlite ile, python ve dotnet yalnız postgresql ile");
            if (engine == AppDataEngine.Sqlite)
            {
                if (id.Length > MaxLocalIdLength)
                    throw Obj.Bad("kimlik", "sqlite kutusunda en çok " + MaxLocalIdLength + " karakter");
                var version = d.Int("sema_surumu", 1, 10_000);
                var retentions = d.Items("saklama", 0, 32, ReadRetention);
                var removal = ReadRemoval(d);
                d.Done();
                // The data name is derived rather than declared: id "fatura-arsiv" becomes
                // "yerel_fatura_arsiv". No migrations path is kept, and "sema", "gocler" and
                // "agrus_kurallari" are not read, so Done rejects them in this branch.
                return new PluginData("yerel_" + id.Replace('-', '_'), version, "", retentions, removal)
                {
                    Engine = AppDataEngine.Sqlite,
                };
            }
            var schema = d.Text("sema", 3, 31, SchemaPattern());
            // A schema is refused if it is reserved, starts with "pg_", or is classed as local by
            // PluginData.IsLocalSchema; "pg_ek" fails with EKLENTI_SEMA_AYRILMIS.
            if (ReservedSchemas.Contains(schema) || schema.StartsWith("pg_", StringComparison.Ordinal)
                || PluginData.IsLocalSchema(schema))
                throw Obj.Bad("veri.sema", "ayrılmış şema adı", "EKLENTI_SEMA_AYRILMIS");
            var schemaVersion = d.Int("sema_surumu", 1, 10_000);
            var migrations = d.Text("gocler", 1, 80);
            if (!ReleasePackage.IsSafeRelativePath(migrations))
                throw Obj.Bad("veri.gocler", "güvenli göreli yol değil");
            var retention = d.Items("saklama", 0, 32, ReadRetention);
            var onRemoval = ReadRemoval(d);
            // Exactly four entries, each one of the four rule words. The sorted comparison then
            // demands each appears once, so ["uuid","uuid","surum","rls"] fails with
            // EKLENTI_AGRUS_KURALLARI.
            var rules = d.Strings("agrus_kurallari", 4, 4, 10, RulePattern());
            if (!rules.OrderBy(x => x, StringComparer.Ordinal).SequenceEqual(AgrusRules.OrderBy(x => x, StringComparer.Ordinal)))
                throw Obj.Bad("veri.agrus_kurallari", "uuid, surum, office_id ve rls dördü birden bildirilmeli", "EKLENTI_AGRUS_KURALLARI");
            d.Done();
            return new PluginData(schema, schemaVersion, migrations, retention, onRemoval);

            static PluginRetention ReadRetention(Obj o)
            {
                var table = o.Text("tablo", 1, 40, TableOrColumnPattern());
                var date = o.Text("tarih_sutunu", 1, 40, TableOrColumnPattern());
                // "gun" must be present but may be null; when numeric it is limited to 1..36,500.
                var days = o.NullableInt("gun", 1, 36_500);
                var personal = o.Bool("kisisel");
                o.Done();
                return new PluginRetention(table, date, days, personal);
            }

            static string ReadRemoval(Obj db)
            {
                // The error path names "veri.kaldirmada" whichever engine branch called it.
                var removal = db.Text("kaldirmada", 1, 10);
                if (!RemovalChoices.Contains(removal))
                    throw Obj.Bad("veri.kaldirmada", "sor, sakla ya da sil");
                return removal;
            }
        }

        private static PluginDependency ReadDependency(Obj d)
        {
            var id = d.Text("kimlik", 3, 40, IdPattern());
            var spec = d.Text("surum", 5, 40, RangePattern());
            // Data access entries are limited to 8 per dependency. Each entry's "haklar" must be
            // exactly one element equal to "select".
            var access = d.Items("veri_erisimi", 0, 8, a =>
            {
                var obj = a.Text("nesne", 3, 70, DataObjectPattern());
                var rights = a.Strings("haklar", 1, 1, 10, SelectOnlyPattern());
                a.Done();
                return new PluginDataAccess(obj, rights);
            });
            d.Done();
            return new PluginDependency(id, spec, access);
        }

        private PluginEntries ReadEntry(Obj e, string kind)
        {
            // Checked with Has before anything is read, so a node manifest with either key gets
            // this specific message instead of an unknown-field error.
            if (kind == "node" && (e.Has("gocu") || e.Has("bakim")))
                throw Obj.Bad("giris", "node kutusunda gocu ve bakim yok");
            // The shape of an entry depends on the runtime kind: python needs "modul" and one to
            // four "yol" paths, node a single ".js" "dosya", and dotnet a ".exe" or ".dll"
            // "calistirilabilir". Done is called on the same table afterwards.
            PluginEntry? ReadEntryPoint(Obj? x)
            {
                if (x == null) return null;
                PluginEntry parsed;
                if (kind == "python")
                {
                    var module = x.Text("modul", 1, 80, ModulePattern());
                    var path = x.Strings("yol", 1, 4, 80, SafePathPattern());
                    if (path.Any(p => !ReleasePackage.IsSafeRelativePath(p)))
                        throw Obj.Bad("giris.yol", "güvenli göreli yol değil");
                    parsed = new PluginEntry(module, path, null, null);
                }
                else if (kind == "node")
                {
                    // Node yolu tek ve dosya biçimli: klasör olmaz.
                    var file = x.Text("dosya", 4, 100, ScriptPathPattern());
                    if (!ReleasePackage.IsSafeRelativePath(file))
                        throw Obj.Bad("giris.dosya", "güvenli göreli yol değil");
                    parsed = new PluginEntry(null, Array.Empty<string>(), null, file);
                }
                else
                {
                    var exe = x.Text("calistirilabilir", 5, 100, ExecutablePattern());
                    if (!ReleasePackage.IsSafeRelativePath(exe))
                        throw Obj.Bad("giris.calistirilabilir", "güvenli göreli yol değil");
                    parsed = new PluginEntry(null, Array.Empty<string>(), exe, null);
                }
                x.Done();
                return parsed;
            }
            // Child throws when "arka_uc" is missing, so ReadEntryPoint receives a table and the
            // result is never null here.
            var backend = ReadEntryPoint(e.Child("arka_uc"))!;
            var importer = ReadEntryPoint(e.OptChild("gocu"));
            string? maint = null;
            var maintTable = e.OptChild("bakim");
            PluginEntry? maintenance = null;
            if (maintTable != null)
            {
                // "aralik" shares a table with the entry fields. Reading it before ReadEntryPoint
                // marks it used, so the Done inside that function does not flag it.
                maint = maintTable.Text("aralik", 1, 10);
                if (!MaintenanceIntervals.Contains(maint))
                    throw Obj.Bad("giris.bakim.aralik", "acilista ya da gunluk");
                maintenance = ReadEntryPoint(maintTable);
            }
            var uiTable = e.Child("arayuz");
            var root = uiTable.Text("kok", 1, 60, SafePathPattern());
            var document = uiTable.Text("belge", 6, 60, HtmlPathPattern());
            var prefix = uiTable.Text("api_oneki", 1, 10);
            // The length bound 1..10 is checked first, then the value must be exactly "/api".
            if (prefix != "/api")
                throw Obj.Bad("giris.arayuz.api_oneki", "sabit /api");
            if (!ReleasePackage.IsSafeRelativePath(root) || !ReleasePackage.IsSafeRelativePath(document))
                throw Obj.Bad("giris.arayuz", "güvenli göreli yol değil");
            // For python and dotnet these flags must be absent, so they always stay false; node
            // may set them and defaults to false.
            if (kind != "node" && (uiTable.Has("kalici_depo") || uiTable.Has("satir_ici_stil")))
                throw Obj.Bad("giris.arayuz", "kalici_depo ve satir_ici_stil yalnız node kutusunda");
            var persistent = uiTable.OptBool("kalici_depo", false);
            var inlineStyles = uiTable.OptBool("satir_ici_stil", false);
            uiTable.Done();
            var menu = e.Items("menu", 0, 8, m =>
            {
                var id = m.Text("kimlik", 2, 24, MenuIdPattern());
                var label = m.Text("etiket", 1, 28, plain: true);
                var icon = m.Text("simge", 1, 40, IconPattern());
                // Icons are checked only when the caller supplied a set; a null set accepts any
                // name that fits the pattern.
                if (icons != null && !icons.Contains(icon))
                    throw Obj.Bad("giris.menu.simge", "kitte yok: " + icon);
                var route = m.Text("rota", 3, 66, RoutePattern());
                var order = m.Int("sira", 1, 999);
                m.Done();
                return new PluginMenuItem(id, label, icon, route, order);
            });
            // Menu ids must be unique, but "sira" values may repeat.
            if (menu.Select(m => m.Id).Distinct(StringComparer.Ordinal).Count() != menu.Count)
                throw Obj.Bad("giris.menu", "yinelenen kimlik");
            e.Done();
            return new PluginEntries(backend, importer, maintenance, maint,
                new PluginUi(root, document, prefix, persistent, inlineStyles), menu);
        }
    }
}
