/*
 * Generates one random 32-byte key per plugin, keeps it wrapped by the injected protector in its
 * own file under the root, and hands it to plugins through a capability call. GetOrCreateKey runs
 * entirely under one lock and either unwraps the existing file or writes a new one through a
 * temporary file and a non-overwriting move. Pk1Secret uses such a key with AES-GCM to seal
 * strings into Base64 text with a "pk1:" prefix and to open them again. A wrong prefix, bad Base64
 * or a failed tag check gives null rather than an exception.
 */
using System.Security.Cryptography;

namespace BraviVo.Core.Plugins;

public sealed class FilePluginSecretStore : IPluginSecretStore
{
    public const string Folder = "gizli";
    public const string Extension = ".dpapi";
    public const int KeyBytes = 32;

    private readonly string _root;
    private readonly IPluginKeyProtector _protector;
    private readonly object _gate;

    public FilePluginSecretStore(string root, IPluginKeyProtector protector)
    {
        _root = root;
        _protector = protector;
        _gate = new object();
    }

    public string PathFor(string pluginId)
    {
        // The id is checked before Path.Combine, so a rejected id never becomes a path segment;
        // the result is root/gizli/<id>.dpapi.
        if (!PluginManifestValidator.IsPluginId(pluginId)) throw new ArgumentException("EKLENTI_KIMLIK", nameof(pluginId));
        return Path.Combine(_root, Folder, pluginId + Extension);
    }

    public byte[]? GetOrCreateKey(string pluginId)
    {
        var path = PathFor(pluginId);
        lock (_gate)
        {
            // An existing file always wins and is never regenerated, so a file that fails to
            // unwrap yields null, not a fresh key.
            if (File.Exists(path)) return Read(pluginId, path);

            byte[] key = RandomNumberGenerator.GetBytes(KeyBytes);
            // The random hex suffix gives each attempt its own temp name, and CreateNew fails
            // rather than writing into a leftover file.
            string tmp = path + "." + Convert.ToHexString(RandomNumberGenerator.GetBytes(4)) + ".tmp";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                using (var f = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                    bufferSize: 4096, FileOptions.WriteThrough))
                {
                    f.Write(_protector.Protect(pluginId, key));
                    f.Flush(true);
                }
                // With overwrite false, the move fails if another process created the key file
                // first; the catch then reads that file, so both callers end up with the same key.
                File.Move(tmp, path, overwrite: false);
                return key;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
            {
                // The unused key is wiped before falling back; null means neither a new key nor an
                // existing one could be obtained.
                CryptographicOperations.ZeroMemory(key);
                try { File.Delete(tmp); }
                catch (Exception x) when (x is IOException or UnauthorizedAccessException) { }
                return File.Exists(path) ? Read(pluginId, path) : null;
            }
        }
    }

    private byte[]? Read(string pluginId, string path)
    {
        try
        {
            var raw = _protector.Unprotect(pluginId, File.ReadAllBytes(path));
            // Only a 32-byte result counts as a key; any other length is wiped and treated as
            // unreadable.
            if (raw.Length == KeyBytes) return raw;
            CryptographicOperations.ZeroMemory(raw);
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            return null;
        }
    }
}

// op=anahtar_al         → 32 baytlık anahtar; parametre yok, gövde yok.
public sealed class PluginSecretCapability : ICapabilityHandler
{
    private readonly IPluginSecretStore _store;

    public PluginSecretCapability(IPluginSecretStore store) => _store = store;

    public string Permission => "gizli.sakla";

    public Task<CapabilityOutcome> HandleAsync(CapabilityCall call, CancellationToken cancellationToken)
    {
        // Any operation other than anahtar_al, or a call with parameters CapabilityParameters
        // rejects or with a body, is refused before the store is touched.
        if (call.Operation != "anahtar_al")
            return Task.FromResult(CapabilityOutcome.Refuse("EKLENTI_ISLEM_YOK"));
        if (!new CapabilityParameters(call.Parameters).Ok || call.Body.Length != 0)
            return Task.FromResult(CapabilityOutcome.Refuse("EKLENTI_PARAMETRE"));

        var key = _store.GetOrCreateKey(call.PluginId); // null → yetenek indi
        // A null from the store becomes Fail, which is distinct from the Refuse outcomes for bad
        // requests; on success the key bytes are the outcome's second argument.
        return Task.FromResult(key is { } k ? CapabilityOutcome.Done(null, k) : CapabilityOutcome.Fail("YETENEK_GIZLI"));
    }

    public void PluginStopped(string pluginId)
    {
    }
}

public static class Pk1Secret
{
    public const string Prefix = "pk1:";
    /// <summary>
    /// Open uses the same fixed associated data, so a blob sealed with other associated data fails
    /// authentication even under the same key.
    /// </summary>
    private static readonly byte[] Aad = "pk1"u8.ToArray();
    private const int NonceBytes = 12;
    private const int TagBytes = 16;

    public static string Seal(ReadOnlySpan<byte> key, string plain, byte[]? nonce = null)
    {
        if (key.Length != FilePluginSecretStore.KeyBytes) throw new ArgumentException("pk1 key is 32 bytes", nameof(key));
        if (nonce is not null && nonce.Length != NonceBytes) throw new ArgumentException("pk1 nonce is 12 bytes", nameof(nonce));
        var msg = System.Text.Encoding.UTF8.GetBytes(plain);
        // The layout is nonce (12) | tag (16) | ciphertext, so a 5-byte UTF-8 plaintext gives a
        // 33-byte blob, which is 44 Base64 characters after the prefix.
        var blob = new byte[NonceBytes + TagBytes + msg.Length];
        var n = blob.AsSpan(0, NonceBytes);
        // Without a caller nonce a random one is drawn; a supplied nonce must be exactly 12 bytes
        // and is copied in as is.
        if (nonce is null) RandomNumberGenerator.Fill(n); else nonce.CopyTo(n);
        using (var gcm = new AesGcm(key, TagBytes))
            gcm.Encrypt(n, msg, blob.AsSpan(NonceBytes + TagBytes), blob.AsSpan(NonceBytes, TagBytes), Aad);
        CryptographicOperations.ZeroMemory(msg);
        return Prefix + Convert.ToBase64String(blob);
    }

    public static string? Open(ReadOnlySpan<byte> key, string? value)
    {
        // A wrong key length, a null value or a value without the prefix returns null instead of
        // throwing.
        if (key.Length != FilePluginSecretStore.KeyBytes || value is null || !value.StartsWith(Prefix, StringComparison.Ordinal)) return null;
        var body = value[Prefix.Length..];
        byte[] blob;
        try { blob = Convert.FromBase64String(body); }
        catch (FormatException) { return null; }
        // Re-encoding must reproduce the body exactly, so Base64 that is not canonical is
        // rejected; under 28 bytes there is no room for nonce and tag.
        if (blob.Length < NonceBytes + TagBytes || Convert.ToBase64String(blob) != body) return null; // canoniqal degilse anlamak olmaz

        // msg is wiped in the finally block after the string is built, and also after a tag
        // mismatch.
        byte[] msg = new byte[blob.Length - NonceBytes - TagBytes];
        try
        {
            using (var gcm = new AesGcm(key, TagBytes))
            {
                gcm.Decrypt(blob.AsSpan(0, NonceBytes), blob.AsSpan(NonceBytes + TagBytes),
                    blob.AsSpan(NonceBytes, TagBytes), msg, Aad);
                return System.Text.Encoding.UTF8.GetString(msg);
            }
        }
        catch (AuthenticationTagMismatchException) { return null; }
        finally { CryptographicOperations.ZeroMemory(msg); }
    }
}
