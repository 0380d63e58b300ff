using System.Text.Json;
using BraviVo.Core;

namespace BraviVo.Presentation.Plugins;

// Presentation-side reading of the embedded provider catalog (eposta-saglayicilar.json), with "diger"
// the catch-all.
public static class MailProviders
{
    public const string Other = "diger";

    public static IReadOnlyList<MailProvider> All => Loaded.Value;

    /// <summary>
    /// An unknown id falls back to the last entry, which Load always appends as the "diger" preset,
    /// so callers never get null.
    /// </summary>
    public static MailProvider Find(string id) => All.FirstOrDefault(p => p.Id == id) ?? All[^1];

    // The preset whose domains include the address's domain; anything else is "diger".
    public static MailProvider ForAddress(string address)
    {
        // A null address, or one with no '@', leaves the domain empty; no preset lists an empty
        // domain, so it ends at "diger".
        var at = address?.LastIndexOf('@') ?? -1;
        var domain = at < 0 ? "" : address![(at + 1)..].Trim().ToLowerInvariant();
        return All.FirstOrDefault(p => p.Domains.Contains(domain)) ?? Find(Other);
    }

    /// <summary>
    /// Lazy parses the catalog once, on first use, and is thread-safe by default; a missing
    /// resource throws on that first access.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<MailProvider>> Loaded = new(Load);

    private static IReadOnlyList<MailProvider> Load()
    {
        using var stream = typeof(MailProviders).Assembly
            .GetManifestResourceStream("BraviVo.Eklenti.eposta-saglayicilar.json")
            ?? throw new InvalidOperationException("eposta-saglayicilar.json is not embedded");
        using var document = JsonDocument.Parse(stream);
        var providers = new List<MailProvider>();
        foreach (var item in document.RootElement.GetProperty("saglayicilar").EnumerateArray())
        {
            // The "diger" entry is built by hand below with an empty server and STARTTLS on 587.
            // A help link that is not an https string reads as "not offered".
            var help = item.TryGetProperty("uygulamaSifresiSayfasi", out var h) && h.ValueKind == JsonValueKind.String
                       && h.GetString()!.StartsWith("https://", StringComparison.Ordinal)
                ? h.GetString()! : null;
            providers.Add(new MailProvider(item.GetProperty("kimlik").GetString()!, item.GetProperty("ad").GetString()!,
                item.GetProperty("sunucu").GetString()!, item.GetProperty("kapi").GetInt32(),
                item.GetProperty("guvenlik").GetString()!,
                item.GetProperty("alanAdlari").EnumerateArray().Select(d => d.GetString()!.ToLowerInvariant()).ToList(), help));
        }
        // "diger" is a root property, not an array item, and is appended last so Find's All[^1]
        // fallback lands on it.
        var other = document.RootElement.GetProperty(Other);
        providers.Add(new MailProvider(other.GetProperty("kimlik").GetString()!, other.GetProperty("ad").GetString()!,
            "", 587, "starttls", [], null));
        return providers;
    }
}
