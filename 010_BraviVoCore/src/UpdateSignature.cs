/*
 * Keeps per-key sequence state for update signatures: the highest sequence per key id, a list of
 * revoked ids, and the highest revocation-list sequence per list id. TryRead builds this state
 * from a JSON object. MergedWith and WithRevocationsOf combine two states by taking per-key maxima
 * and the ordinal union of revoked ids. ToJson writes the state back out, and
 * UpdateSignatureResult carries a state in NewState alongside the other result fields.
 */
using System.Text.Json;

namespace BraviVo.Core;

public sealed partial record UpdateSignatureState(
    IReadOnlyDictionary<string, long> Sequences,
    IReadOnlyList<string> Revoked)
{
    /// <summary>
    /// Shared empty default, so a state built without setting RevocationListSequences still holds
    /// an empty map, not null.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, long> NoListSequences =
        new Dictionary<string, long>(StringComparer.Ordinal);

    /// <summary>
    /// Starting state with no sequences and the ids from UpdateSignature.PermanentlyRevoked;
    /// TryRead also leaves this in its out value when it fails.
    /// </summary>
    public static UpdateSignatureState Empty { get; } = new(
        new Dictionary<string, long>(StringComparer.Ordinal),
        [.. UpdateSignature.PermanentlyRevoked]);

    public IReadOnlyDictionary<string, long> RevocationListSequences { get; init; } = NoListSequences;

    private bool IsListLive(string k) => !Revoked.Contains(k);

    /// <summary>
    /// Accepts only JSON numbers that fit a long and lie in 1..9007199254740991 (2^53−1); zero,
    /// negatives, fractions and strings give null.
    /// </summary>
    internal static long? ParsePositiveSequence(JsonElement e) => e.ValueKind == JsonValueKind.Number &&
        e.TryGetInt64(out var l) && l > 0 && l <= 9007199254740991 ? l : null;

    /// <summary>
    /// Takes the highest sequence among lists whose id is not revoked, or 0 if none remain; for
    /// example, {"a":3,"b":7} with "b" revoked gives 3.
    /// </summary>
    public long LastRevocationListSequence()
        => RevocationListSequences.Where(p => !Revoked.Contains(p.Key)).Select(p => p.Value).DefaultIfEmpty(0).Max();

    /// <summary>
    /// Keeps this state's Sequences unchanged; only revoked ids and list sequences come from the
    /// other state.
    /// </summary>
    public UpdateSignatureState WithRevocationsOf(UpdateSignatureState revocation) => this with
    {
        Revoked = Revoked.Concat(revocation.Revoked).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList(),
        RevocationListSequences = MergeListSequences(RevocationListSequences, revocation.RevocationListSequences),
    };

    public UpdateSignatureState MergedWith(UpdateSignatureState other)
    {
        var seq = new Dictionary<string, long>(Sequences, StringComparer.Ordinal);
        // A key missing on one side counts as 0, so {"k":4} merged with {"k":2,"m":1} gives
        // {"k":4,"m":1}.
        foreach (var (k, v) in other.Sequences) seq[k] = Math.Max(seq.GetValueOrDefault(k), v);
        return new UpdateSignatureState(seq, Revoked.Concat(other.Revoked).Distinct(StringComparer.Ordinal)
                .Order(StringComparer.Ordinal).ToList())
        { RevocationListSequences = MergeListSequences(RevocationListSequences, other.RevocationListSequences) };
    }

    public static IReadOnlyDictionary<string, long> MergeListSequences(IReadOnlyDictionary<string, long> a,
        IReadOnlyDictionary<string, long> b)
    {
        // When b is empty, a itself is returned rather than a copy.
        if (b.Count == 0) return a;
        var d = new Dictionary<string, long>(a, StringComparer.Ordinal);
        foreach (var (k, v) in b) d[k] = Math.Max(d.GetValueOrDefault(k), v);
        return d;
    }

    public static UpdateSignatureState Read(ReadOnlySpan<byte> json) => TryRead(json, out var state) ? state : Empty;

    public static bool TryRead(ReadOnlySpan<byte> json, out UpdateSignatureState state)
    {
        state = Empty;
        var map = new Dictionary<string, long>(StringComparer.Ordinal);
        var revoked = new List<string>();
        var listMap = new Dictionary<string, long>(StringComparer.Ordinal);
        JsonDocument doc;
        // Malformed JSON returns false and leaves state as Empty.
        try { doc = JsonDocument.Parse(json.ToArray()); }
        catch (JsonException) { return false; }
        using (doc)
        {
            var root = doc.RootElement;
            // Only a non-object root fails; a missing or mistyped field is skipped, and each entry
            // that fails IsId or the positive check is dropped on its own.
            if (root.ValueKind != JsonValueKind.Object) return false;
            if (root.TryGetProperty("iptal_listesi_siralar", out var lists) && lists.ValueKind == JsonValueKind.Object)
                foreach (var p in lists.EnumerateObject())
                    if (UpdateSignature.IsId(p.Name) && SafePositive(p.Value) is { } seq)
                        listMap[p.Name] = seq;
            // This single value is folded into the "mo-2026-10" entry, which keeps the larger of
            // it and any value read from "iptal_listesi_siralar".
            if (root.TryGetProperty("iptal_listesi_sira", out var legacyListSeq))
                if (SafePositive(legacyListSeq) is { } seq)
                    listMap["mo-2026-10"] = Math.Max(listMap.GetValueOrDefault("mo-2026-10"), seq);
            if (root.TryGetProperty("siralar", out var sequences) && sequences.ValueKind == JsonValueKind.Object)
                foreach (var p in sequences.EnumerateObject())
                    if (UpdateSignature.IsId(p.Name) && SafePositive(p.Value) is { } seq)
                        map[p.Name] = seq;
            if (root.TryGetProperty("iptal", out var j) && j.ValueKind == JsonValueKind.Array)
                foreach (var e in j.EnumerateArray())
                    if (e.ValueKind == JsonValueKind.String && e.GetString() is { } k && UpdateSignature.IsId(k))
                        revoked.Add(k);
            static long? SafePositive(JsonElement e) => e.ValueKind == JsonValueKind.Number &&
                e.TryGetInt64(out var l) && l > 0 && l <= 9007199254740991 ? l : null;
            // The parsed maps are used without copying, and WithPermanentRevocations is applied
            // last.
            state = new UpdateSignatureState(map, revoked) { RevocationListSequences = listMap }
                .WithPermanentRevocations();
            return true;
        }
    }

    public byte[] ToJson()
    {
        using var stream = new MemoryStream();
        using (var w = new Utf8JsonWriter(stream))
        {
            w.WriteStartObject();
            w.WriteStartObject("siralar");
            // Keys are written in ordinal order, so equal maps serialize to the same bytes.
            foreach (var (k, v) in Sequences.OrderBy(p => p.Key, StringComparer.Ordinal)) w.WriteNumber(k, v);
            w.WriteEndObject();
            w.WriteStartArray("iptal");
            foreach (var k in Revoked) w.WriteStringValue(k);
            w.WriteEndArray();
            // The object is left out when empty, and TryRead then reads back an empty map;
            // "iptal_listesi_sira" is never written.
            if (RevocationListSequences.Count > 0)
            {
                w.WriteStartObject("iptal_listesi_siralar");
                foreach (var (k, v) in RevocationListSequences.OrderBy(p => p.Key, StringComparer.Ordinal))
                    w.WriteNumber(k, v);
                w.WriteEndObject();
            }
            w.WriteEndObject();
        }
        // The inner using block disposes the writer before ToArray, so its output has been flushed
        // into the stream.
        return stream.ToArray();
    }
}

public sealed record UpdateSignatureResult(
    bool Ok,
    string Code,
    string Reason,
    string? KeyId,
    long? Sequence,
    string? ExpiresAt,
    bool V2,
    IReadOnlyList<string> Warnings,
    UpdateSignatureState NewState)
{
    /// <summary>
    /// These init-only extras default to false and null unless an initializer sets them.
    /// </summary>
    public bool SameSequence { get; init; }
    public UpdateSignatureState? RevocationState { get; init; }
}
