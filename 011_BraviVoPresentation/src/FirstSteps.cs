using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace BraviVo.Presentation;

/// <summary>První kroky - onboarding. Data jsou v souboru <c>IlkAdimlar.json</c>,
/// čte se z vloženého prostředku.</summary>
public sealed record FirstStep(string Id, string Text, string? Note);

public static class FirstSteps
{
    // ID okruhů drží jako konstanty - příkazová vrstva se na ně váže, text je JEN obsah.
    public const string Scan = "kontrol";
    public const string UpdateChoice = "guncelleme";
    public const string Star = "yildiz";
    public const string Guide = "kilavuz";

    static IReadOnlyList<FirstStep>? _all;
    /// <summary>
    /// Loaded on first access and cached; a failed load stores nothing, so the next access reads
    /// the resource again.
    /// </summary>
    public static IReadOnlyList<FirstStep> All => _all ??= Load();

    public static IReadOnlyList<FirstStep> Parse(ReadOnlySpan<byte> json)
    {
        using var doc = JsonDocument.Parse(json.ToArray());
        var root = doc.RootElement;
        // Rejects the file unless the product field equals "pusula" exactly; a missing field
        // throws instead of this error.
        if (root.GetProperty("urun").GetString() != "pusula")
            throw new InvalidDataException("ILK_ADIMLAR_URUN");
        var all = root.GetProperty("maddeler").EnumerateArray()
            .Select(e => new FirstStep(
                e.GetProperty("kimlik").GetString()!,
                e.GetProperty("metin").GetString()!,
                e.TryGetProperty("aciklama", out var n) ? n.GetString() : null)).ToArray();
        // Počet položek musí být v rozsahu 3-5 a ID musí být unikátní.
        if (all.Length is < 3 or > 5 || all.Select(static i => i.Id).Distinct(System.StringComparer.Ordinal).Count() != all.Length)
            throw new InvalidDataException("ILK_ADIMLAR_SAYI");
        return all;
    }

    static IReadOnlyList<FirstStep> Load()
    {
        // The resource name must match the embedded name exactly; a null stream means the file was
        // not embedded.
        using var stream = typeof(FirstSteps).Assembly.GetManifestResourceStream("BraviVo.IlkAdimlar.json")
            ?? throw new InvalidDataException("ILK_ADIMLAR_YOK");
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return Parse(ms.ToArray());
    }
}
