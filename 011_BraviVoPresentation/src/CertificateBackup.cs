/*
 * Writes and reads password-protected backups of the certificate register. Create serializes the
 * content to JSON, derives a 256-bit key from the password and a fresh random salt with PBKDF2,
 * and encrypts with AES-GCM, using the magic bytes as associated data. Read reverses this and
 * reports wrong format, unsupported version, failed authentication and bad content as separate
 * error codes. InsertOrder is separate: it orders records so that each replacement comes before
 * any record that points to it.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using BraviVo.Core;

namespace BraviVo.Presentation;

/// <summary>
/// Sertifika defterinin şifreli yedeği (.modyedek): "MODYEDEK", sürüm baytı, tuz, nonce, etiket ve AES-GCM ile
/// şifrelenmiş JSON içerik. Anahtar şifreden PBKDF2-SHA256 ile türetilir; şifre saklanmaz.
/// </summary>
public static class CertificateBackup
{
    private static readonly byte[] Magic = "MODYEDEK"u8.ToArray();
    private const byte Version = 1;
    private const int SaltBytes = 16, NonceBytes = 12, TagBytes = 16, Iterations = 600_000;
    /// <summary>
    /// The header is 8 + 1 + 16 + 12 + 16 = 53 bytes, and the ciphertext that follows has the same
    /// length as the JSON.
    /// </summary>
    private static readonly int Header = Magic.Length + 1 + SaltBytes + NonceBytes + TagBytes;

    /// <summary>
    /// Enums are written by name, so renaming an enum member makes older backups fail with
    /// BACKUP_CONTENT_INVALID.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { Converters = { new JsonStringEnumConverter() } };

    public static byte[] Create(RegisterBackupContent content, string password)
    {
        var plain = JsonSerializer.SerializeToUtf8Bytes(content, Json);
        // A fresh salt and nonce for each backup mean the derived key and nonce differ from file
        // to file.
        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        var nonce = RandomNumberGenerator.GetBytes(NonceBytes);
        var output = new byte[Header + plain.Length];
        Magic.CopyTo(output, 0);
        output[Magic.Length] = Version;
        salt.CopyTo(output, Magic.Length + 1);
        nonce.CopyTo(output, Magic.Length + 1 + SaltBytes);
        using (var gcm = new AesGcm(Key(password, salt), TagBytes))
            gcm.Encrypt(nonce, plain, output.AsSpan(Header), output.AsSpan(Header - TagBytes, TagBytes), Magic);
        return output;
    }

    /// <summary>The message to show for a new backup password and its repeat; null when they will do.</summary>
    public static string? CheckPassword(string password, string repeat) =>
        password.Length < 10 ? "Şifre en az 10 karakter olmalı."
        : password != repeat ? "İki şifre aynı değil; yeniden yazın."
        : null;

    public static string FileName(DateOnly day) => ExportFileName.Create("Sertifika defteri yedeği", "modyedek", day: day);

    /// <summary>Şifre yanlışsa ya da dosya değişmişse içerik null, hata kodu dolu döner.</summary>
    public static (string? Error, RegisterBackupContent? Content) Read(byte[] file, string password)
    {
        // These checks run before key derivation, so a file that is plainly not a backup never
        // costs a 600,000-iteration PBKDF2 run.
        if (file.Length < Header || !file.AsSpan(0, Magic.Length).SequenceEqual(Magic)) return ("BACKUP_NOT_A_BACKUP", null);
        if (file[Magic.Length] != Version) return ("BACKUP_VERSION_UNSUPPORTED", null);
        var salt = file.AsSpan(Magic.Length + 1, SaltBytes).ToArray();
        // A file that is only a header yields empty plaintext, which then fails JSON parsing as
        // BACKUP_CONTENT_INVALID.
        var plain = new byte[file.Length - Header];
        try
        {
            using var gcm = new AesGcm(Key(password, salt), TagBytes);
            gcm.Decrypt(file.AsSpan(Magic.Length + 1 + SaltBytes, NonceBytes), file.AsSpan(Header),
                file.AsSpan(Header - TagBytes, TagBytes), plain, Magic);
        }
        catch (AuthenticationTagMismatchException)
        {
            // A wrong password and a changed file cannot be told apart, because both fail the GCM
            // tag check.
            return ("BACKUP_PASSWORD_OR_FILE", null);
        }
        try
        {
            // Content that parses but has a null Records, Notices or Thresholds counts as invalid.
            return JsonSerializer.Deserialize<RegisterBackupContent>(plain, Json) is { Records: not null, Notices: not null, Thresholds: not null } content
                ? (null, content)
                : ("BACKUP_CONTENT_INVALID", null);
        }
        catch (JsonException)
        {
            return ("BACKUP_CONTENT_INVALID", null);
        }
    }

    /// <summary>
    /// Kayıtların yazılma sırası: yerine geçen kayıt (ReplacedBy) kendisine başvuran kayıttan önce gelir.
    /// Tekrarlanan kimlik, olmayan kayda başvuru ya da döngü <see cref="InvalidOperationException"/> fırlatır.
    /// </summary>
    public static IReadOnlyList<RegisterRecord> InsertOrder(IReadOnlyList<RegisterRecord> records)
    {
        // Duplicate ids are rejected before any ordering begins.
        var byId = new Dictionary<string, RegisterRecord>(StringComparer.Ordinal);
        foreach (var record in records)
            if (!byId.TryAdd(record.Id, record)) throw new InvalidOperationException("BACKUP_ORDER_DUPLICATE");
        var ordered = new List<RegisterRecord>(records.Count);
        var placed = new HashSet<string>(StringComparer.Ordinal);
        // For each record, ReplacedBy is followed until a placed record or the end of the chain,
        // and the chain is then placed from its end backwards. Example: A→B→C given as A, B, C
        // yields C, B, A.
        foreach (var record in records)
        {
            var chain = new List<RegisterRecord>();
            for (var current = record; !placed.Contains(current.Id);)
            {
                // chain.Contains uses record value equality; reaching a record already in the
                // current chain means the links form a cycle.
                if (chain.Contains(current)) throw new InvalidOperationException("BACKUP_ORDER_CYCLE");
                chain.Add(current);
                if (current.ReplacedBy is null) break;
                current = byId.TryGetValue(current.ReplacedBy, out var next) ? next : throw new InvalidOperationException("BACKUP_ORDER_MISSING");
            }
            for (var i = chain.Count - 1; i >= 0; i--)
                if (placed.Add(chain[i].Id)) ordered.Add(chain[i]);
        }
        return ordered;
    }

    /// <summary>
    /// The password is UTF-8 encoded, and 32 output bytes give the AES-256 key.
    /// </summary>
    private static byte[] Key(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, Iterations, HashAlgorithmName.SHA256, 32);
}
