/*
 * Verifies Ed25519-signed update notices and package signature envelopes against a caller-supplied
 * map of key ids to signing keys, and folds signed revocation lists into an UpdateSignatureState.
 * CheckManifest parses the notice and first applies any newer revocation list it carries. It then
 * checks the product and the signature, and for V2 notices also the expiry and a per-product
 * sequence that must rise. It returns the new state instead of changing the one it was given.
 * Package checks go through Envelope, which rebuilds the signed message from the expected name and
 * hash. Every signature check ends in Verify, which refuses unknown or revoked key ids before
 * testing the signature bytes.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace BraviVo.Core;

public sealed partial record UpdateSignatureState
{
    /// <summary>Adds <see cref="UpdateSignature.PermanentlyRevoked"/> to the revoked ids.</summary>
    public UpdateSignatureState WithPermanentRevocations() => this with
    {
        Revoked = Revoked.Concat(UpdateSignature.PermanentlyRevoked).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList(),
    };
}

/// <summary>
/// Ed25519 signatures of notices and packages.
/// <para>A notice is a JSON object with "urun", "anahtar_kimligi" and "imza" (base64); a V2 notice
/// also carries "sira" and "son_gecerlilik". The signature covers "pusula-bildirim-v1\n" followed by
/// the object without "imza", written compactly in its own member order.</para>
/// <para>A package signature (".imza") is a JSON envelope with "alg": "ed25519", "anahtar_kimligi",
/// "dosya" (the logical name), "sha256" and "imza"; it covers "pusula-paket-v1\n" (trial packages:
/// "pusula-deneme-v1\n") + name + "\n" + sha256.</para>
/// <para>Either may carry "iptal_listesi": a revocation list ("kimlik", "sira", "iptal",
/// "anahtar_kimligi", "imza") signed over "pusula-iptal-v1\n" + the list without "imza".</para>
/// </summary>
public static partial class UpdateSignature
{
    /// <summary>Key ids that are refused whatever a stored state says. None is known to this build.</summary>
    public static IReadOnlyList<string> PermanentlyRevoked { get; } = [];

    /// <summary>No signing key ships with this source; callers pass the keys they trust.</summary>
    private static readonly IReadOnlyDictionary<string, UpdateSigningKey> NoKeys = new Dictionary<string, UpdateSigningKey>();

    private static readonly JsonSerializerOptions Compact = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// Ids are 1 to 64 characters of lowercase letters, digits, dots and hyphens, starting with a
    /// letter or digit. They are used for revocation list ids and for revoked key ids.
    /// </summary>
    public static bool IsId(string? id) => id is not null && Id().IsMatch(id);

    public static UpdateSignatureResult CheckManifest(ReadOnlySpan<byte> notice, string product, UpdateSignatureState state,
        DateTimeOffset now, IReadOnlyDictionary<string, UpdateSigningKey>? keys, bool accept)
    {
        // Failures return the caller's state unchanged. A valid revocation list found in the
        // notice is still returned as RevocationState, so the caller can apply it even when the
        // notice itself is rejected.
        UpdateSignatureResult Fail(string code, string reason, string? keyId = null, long? sequence = null, bool same = false,
            UpdateSignatureState? revocation = null) =>
            new(false, code, reason, keyId, sequence, null, sequence is not null, [], state) { SameSequence = same, RevocationState = revocation };
        JsonObject root;
        try
        {
            // A leading UTF-8 byte-order mark (three bytes) is skipped, and JSON that is not an
            // object is treated as malformed.
            root = JsonNode.Parse(notice.StartsWith("\uFEFF"u8) ? notice[3..] : notice) as JsonObject
                ?? throw new JsonException();
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException)
        {
            return Fail("BICIM", "bildirim JSON değil");
        }
        // The revocation list is applied before the notice's own signature is checked, so a key
        // revoked by that list can no longer sign the notice that carries it.
        var revocation = RevocationOf(root, state, keys);
        var effective = revocation is null ? state : state.WithRevocationsOf(revocation);
        if (Text(root, "urun") != product) return Fail("URUN", "ürün kimliği uyuşmuyor", revocation: revocation);
        var keyId = Text(root, "anahtar_kimligi");
        // problem carries Verify's code; for example, ANAHTAR_BILINMIYOR when the key id is
        // missing or not in keys.
        if (!Signed(root, "pusula-bildirim-v1\n", keyId, keys, effective.Revoked, out var problem))
            return Fail(problem, "imza doğrulanmadı", keyId, revocation: revocation);
        var hasSequence = root.ContainsKey("sira");
        var hasExpiry = root.ContainsKey("son_gecerlilik");
        // A notice with neither field is accepted as V1: no expiry or sequence is checked or
        // recorded, and the returned state only has the revocations applied.
        if (!hasSequence && !hasExpiry)
            return new(true, "TAMAM", "V1 bildirim", keyId, null, null, false, ["V1"], effective) { RevocationState = revocation };
        // Once either field is present, both must be valid: sira a positive integer within
        // Number's range, and son_gecerlilik a parseable date string.
        if (Number(root, "sira") is not { } sequence || Date(root, "son_gecerlilik") is not { } expires)
            return Fail("BICIM", "sıra ya da son geçerlilik biçimsiz", keyId, revocation: revocation);
        // Expiry is exclusive, so a notice whose son_gecerlilik equals now is already expired.
        if (expires <= now) return Fail("SURESI_DOLMUS", "bildirimin süresi dolmuş", keyId, sequence, revocation: revocation);
        // A product never seen reads as 0, and Number admits only values above 0, so any first V2
        // notice passes the sequence check.
        var last = effective.Sequences.GetValueOrDefault(product);
        // Example with 5 recorded: 4 fails, 5 fails unless accept is true (and then SameSequence
        // is true), and 6 passes.
        if (sequence < last || sequence == last && !accept)
            return Fail("SIRA_ESKI", "sıra kayıtlı olandan yeni değil", keyId, sequence, sequence == last, revocation);
        // A copy with this product's sequence raised; the other products' sequences carry over.
        var sequences = new Dictionary<string, long>(effective.Sequences, StringComparer.Ordinal) { [product] = sequence };
        // The expiry is returned as a round-trip "O" string.
        return new(true, "TAMAM", "V2 bildirim", keyId, sequence, expires.ToString("O"), true, [], effective with { Sequences = sequences })
        {
            SameSequence = sequence == last,
            RevocationState = revocation,
        };
    }

    /// <summary>
    /// The revoked set is the union of the explicit list, the state's list and PermanentlyRevoked.
    /// A revocation list carried in the signature is not applied here; PackageRevocationState reads
    /// it.
    /// </summary>
    public static bool VerifyPackage(ReadOnlySpan<byte> signature, string sha256Hex, string logicalName,
        IReadOnlyDictionary<string, UpdateSigningKey>? keys = null, IReadOnlyCollection<string>? revoked = null,
        UpdateSignatureState? state = null, DateTimeOffset? installed = null) =>
        Envelope(signature, sha256Hex, logicalName, "pusula-paket-v1\n", keys,
            [.. revoked ?? [], .. state?.Revoked ?? [], .. PermanentlyRevoked]);

    /// <summary>
    /// The trial domain prefix and the required deneme flag mean that a normal package signature
    /// never passes as a trial one, nor the reverse. Only permanent revocations apply here.
    /// </summary>
    public static bool VerifyTrialPackage(ReadOnlySpan<byte> signature, string sha256Hex, string logicalName,
        IReadOnlyDictionary<string, UpdateSigningKey>? keys = null) =>
        Envelope(signature, sha256Hex, logicalName, "pusula-deneme-v1\n", keys, PermanentlyRevoked);

    /// <summary>The revocations a package signature carries, when its list verifies and is newer than the state's.</summary>
    public static UpdateSignatureState? PackageRevocationState(ReadOnlySpan<byte> signature, UpdateSignatureState state,
        IReadOnlyDictionary<string, UpdateSigningKey>? keys)
    {
        try
        {
            // Returns null for malformed JSON, for a non-object, or when RevocationOf finds no
            // usable list.
            return JsonNode.Parse(signature) is JsonObject root ? RevocationOf(root, state, keys) : null;
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException)
        {
            return null;
        }
    }

    private static bool Envelope(ReadOnlySpan<byte> signature, string sha256Hex, string logicalName, string domain,
        IReadOnlyDictionary<string, UpdateSigningKey>? keys, IReadOnlyCollection<string> revoked)
    {
        try
        {
            // deneme must be JSON true exactly when the trial domain is checked; a missing flag or
            // any other value counts as not trial. The sha256 value is compared as an exact,
            // case-sensitive string.
            if (JsonNode.Parse(signature) is not JsonObject root || Text(root, "alg") != "ed25519"
                || Text(root, "dosya") != logicalName || Text(root, "sha256") != sha256Hex
                || root["deneme"]?.GetValueKind() == JsonValueKind.True != (domain == "pusula-deneme-v1\n"))
                return false;
            var keyId = Text(root, "anahtar_kimligi");
            // The message is rebuilt from the caller's logicalName and sha256Hex, which were just
            // checked against the envelope's dosya and sha256 fields.
            return Verify(keyId, keys, revoked, Encoding.UTF8.GetBytes(domain + logicalName + "\n" + sha256Hex), Text(root, "imza"), out _);
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException)
        {
            return false;
        }
    }

    private static UpdateSignatureState? RevocationOf(JsonObject root, UpdateSignatureState state, IReadOnlyDictionary<string, UpdateSigningKey>? keys)
    {
        // A list is ignored unless its id is valid, its sequence is above the one stored for that
        // id (0 when absent), its id is not in the revoked set, and iptal is an array.
        if (root["iptal_listesi"] is not JsonObject list || Text(list, "kimlik") is not { } id || !IsId(id)
            || Number(list, "sira") is not { } sequence || sequence <= state.RevocationListSequences.GetValueOrDefault(id)
            || state.Revoked.Contains(id) || list["iptal"] is not JsonArray ids)
            return null;
        var revoked = ids.Select(n => n?.GetValueKind() == JsonValueKind.String ? n.GetValue<string>() : null).ToList();
        // A single non-string or invalid entry rejects the whole list, not just that entry.
        if (revoked.Any(r => !IsId(r))) return null;
        // The list must be signed by a known key that is not already revoked; a key named in this
        // same list can still sign it.
        if (!Signed(list, "pusula-iptal-v1\n", Text(list, "anahtar_kimligi"), keys, [.. state.Revoked, .. PermanentlyRevoked], out _))
            return null;
        // Carries only the list's own content: no product sequences, the revoked ids sorted
        // ordinally, and this list's sequence under its id.
        return new UpdateSignatureState(new Dictionary<string, long>(StringComparer.Ordinal), revoked.Order(StringComparer.Ordinal).ToList()!)
        {
            RevocationListSequences = new Dictionary<string, long>(StringComparer.Ordinal) { [id] = sequence },
        };
    }

    private static bool Signed(JsonObject node, string domain, string? keyId, IReadOnlyDictionary<string, UpdateSigningKey>? keys,
        IReadOnlyCollection<string> revoked, out string problem)
    {
        var body = new JsonObject();
        // Members are copied in their existing order, and each value is cloned because a JSON node
        // can belong to only one parent. The body is re-serialized compactly, so whitespace in the
        // file does not matter, but member order does.
        foreach (var (name, value) in node)
            if (name != "imza") body[name] = value?.DeepClone();
        return Verify(keyId, keys, revoked, Encoding.UTF8.GetBytes(domain + body.ToJsonString(Compact)), Text(node, "imza"), out problem);
    }

    private static bool Verify(string? keyId, IReadOnlyDictionary<string, UpdateSigningKey>? keys, IReadOnlyCollection<string> revoked,
        byte[] message, string? signature, out string problem)
    {
        // When keys is null the empty NoKeys map is used, so every key id counts as unknown.
        if (keyId is null || !(keys ?? NoKeys).TryGetValue(keyId, out var key)) { problem = "ANAHTAR_BILINMIYOR"; return false; }
        // Revocation is checked after lookup, so a key id that is unknown and also revoked reports
        // ANAHTAR_BILINMIYOR.
        if (revoked.Contains(keyId)) { problem = "ANAHTAR_IPTAL"; return false; }
        byte[] raw;
        // Invalid base64 reports IMZA.
        try { raw = Convert.FromBase64String(signature ?? ""); }
        catch (FormatException) { problem = "IMZA"; return false; }
        var verifier = new Ed25519Signer();
        // key.PublicKey is read from offset 0 as a raw Ed25519 public key.
        verifier.Init(false, new Ed25519PublicKeyParameters(key.PublicKey, 0));
        verifier.BlockUpdate(message, 0, message.Length);
        problem = "IMZA";
        // Ed25519 signatures are 64 bytes; any other length fails without calling VerifySignature.
        return raw.Length == 64 && verifier.VerifySignature(raw);
    }

    private static string? Text(JsonObject node, string name) =>
        node[name] is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;

    /// <summary>
    /// Accepts only JSON numbers that fit a long and lie between 1 and the bound shown; zero,
    /// negatives, fractions and strings give null.
    /// </summary>
    private static long? Number(JsonObject node, string name) =>
        node[name] is JsonValue v && v.GetValueKind() == JsonValueKind.Number && v.TryGetValue<long>(out var n) && n > 0 && n <= 9007199254740991 ? n : null;

    /// <summary>
    /// The value must be a JSON string parseable under the invariant culture; anything else gives
    /// null.
    /// </summary>
    private static DateTimeOffset? Date(JsonObject node, string name) =>
        Text(node, name) is { } text && DateTimeOffset.TryParse(text, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind, out var date) ? date : null;

    [GeneratedRegex(@"\A[a-z0-9][a-z0-9.-]{0,63}\z")]
    private static partial Regex Id();
}
