/*
 * Maps register entries to a fixed catalogue of signature and KEP providers. Lookups go by exact
 * code, by kind, or by matching folded text against a provider's code, compacted name and issuer
 * markers. Mali mühür entries always resolve to the Kamu SM code whatever was typed, and text
 * matching nothing is kept, cut to 60 characters.
 */
namespace BraviVo.Core;

public static class RegisterProviders
{
    public const string MaliMuhurCode = "kamusm";

    /// <summary>
    /// Only Kamu SM offers MaliMuhur. The KEP providers carry no issuer markers, so FromIssuer can
    /// never pick one of them.
    /// </summary>
    public static readonly IReadOnlyList<RegisterProvider> All =
    [
        new("kamusm", "Kamu SM (TÜBİTAK BİLGEM)", [RegisterKind.Nes, RegisterKind.MaliMuhur], ["kamusertifikasyon", "kamusm"]),
        new("egmsm", "EGMSM (Emniyet Genel Müdürlüğü)", [RegisterKind.Nes], ["emniyetgenel", "egmsm"]),
        new("eguven", "E-Güven", [RegisterKind.Nes], ["eguven", "elektronikbilgiguvenligi"]),
        new("turktrust", "TÜRKTRUST", [RegisterKind.Nes], ["turktrust"]),
        new("etugra", "E-Tuğra", [RegisterKind.Nes], ["etugra"]),
        new("eimzatr", "E-İMZATR", [RegisterKind.Nes], ["eimzatr"]),
        new("ayyildiz", "Ayyıldız İmza", [RegisterKind.Nes], ["ayyildiz"]),
        new("arkimza", "ArkImza (ArkSigner)", [RegisterKind.Nes], ["arkimza", "arksigner"]),

        new("ptt", "PTT KEP", [RegisterKind.Kep], []),
        new("tnb", "TNB KEP", [RegisterKind.Kep], []),
        new("turkkep", "TÜRKKEP", [RegisterKind.Kep], []),
        new("qnb", "QNB eSolutions KEP", [RegisterKind.Kep], []),
        new("kepkur", "KEPKUR", [RegisterKind.Kep], []),
        new("edm", "EDM KEP", [RegisterKind.Kep], []),
    ];

    public static RegisterProvider? Find(string? code) =>
        code is null ? null : All.FirstOrDefault(p => p.Code == code);

    public static IReadOnlyList<RegisterProvider> For(RegisterKind kind) =>
        All.Where(p => p.Kinds.Contains(kind)).ToArray();

    /// <summary>
    /// A code missing from the catalogue is shown as typed, while a blank or null code yields null.
    /// </summary>
    public static string? DisplayName(string? code) =>
        Find(code)?.Name ?? (string.IsNullOrWhiteSpace(code) ? null : code);

    public static string CodeFor(RegisterKind kind, string code) =>
        kind == RegisterKind.MaliMuhur ? MaliMuhurCode : code;

    public static string? DisplayName(RegisterKind kind, string code) =>
        DisplayName(CodeFor(kind, code));

    public static string? FromIssuer(string? issuer)
    {
        if (string.IsNullOrWhiteSpace(issuer)) return null;

        var folded = TextFold.Compact(issuer);
        // Markers are matched as ordinal substrings of the folded issuer. If markers of two
        // different providers both appear, the result is null rather than a guess.
        var hits = All.Where(p => p.IssuerMarkers.Any(m => folded.Contains(m, StringComparison.Ordinal)))
                      .Select(p => p.Code)
                      .Distinct()
                      .ToArray();
        return hits.Length == 1 ? hits[0] : null;
    }

    public static string? Resolve(string? text, RegisterKind kind)
    {
        if (kind == RegisterKind.MaliMuhur) return MaliMuhurCode;

        if (string.IsNullOrWhiteSpace(text)) return null;

        // Control characters are dropped before folding, so the fallback text kept at the end
        // carries none of them.
        var clean = new string(text.Where(c => !char.IsControl(c)).ToArray()).Trim();
        var folded = TextFold.Compact(clean);
        if (folded.Length == 0) return null;

        // Providers are tried in catalogue order and the first match wins. For each one, an exact
        // code or name match is checked first, then its markers, then a name prefix.
        foreach (var provider in For(kind))
        {
            if (folded == provider.Code || folded == TextFold.Compact(provider.Name))
                return provider.Code;

            if (provider.IssuerMarkers.Any(m => folded.Contains(m, StringComparison.Ordinal)))
                return provider.Code;

            // Three characters are needed so that one or two letters can't pick the first provider
            // whose name starts with them.
            if (folded.Length >= 3 && TextFold.Compact(provider.Name).StartsWith(folded, StringComparison.Ordinal))
                return provider.Code;
        }

        return clean.Length <= 60 ? clean : clean[..60].TrimEnd();
    }
}
