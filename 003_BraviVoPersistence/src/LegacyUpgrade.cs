/*
 * Protects single text fields and reads an older SQLite database so that its settings, history and
 * catalog records can be carried forward. ProtectedField wraps an IFieldProtector result in base64
 * behind a fixed prefix. DpapiFieldProtector supplies that protection through Windows DPAPI, using
 * entropy derived from a purpose string and zeroing native buffers after use. LegacySqliteReader
 * opens the old file read-only, checks for the tables it needs, and packs the schema version,
 * known settings, release state, up to 1000 recent events and catalog rows into a LegacyData
 * record. Any of the listed read failures yields null rather than an exception.
 */
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using BraviVo.Core;
using BraviVo.Presentation;

namespace BraviVo.Persistence;

public static class ProtectedField
{
    /// <summary>
    /// Only values that start with this prefix are treated as protected; Unprotect returns null for
    /// anything else.
    /// </summary>
    public const string Prefix = "dp1:";

    /// <summary>
    /// A null value gives false, because the null-conditional result is compared with true. The
    /// check is ordinal, so case matters.
    /// </summary>
    public static bool IsProtected(string value) => value?.StartsWith(Prefix, StringComparison.Ordinal) == true;

    /// <summary>
    /// Encodes the text as UTF-8, protects the bytes, then base64-encodes them behind the prefix,
    /// so the stored form is always "dp1:" followed by base64.
    /// </summary>
    public static string Protect(IFieldProtector protector, string plain) =>
        Prefix + Convert.ToBase64String(protector.Protect(Encoding.UTF8.GetBytes(plain)));

    /// <summary>
    /// Returns null for text without the prefix, bad base64, a failed unprotect or invalid UTF-8,
    /// so callers cannot tell these cases apart; other exception types still propagate.
    /// </summary>
    public static string? Unprotect(IFieldProtector protector, string stored)
    {
        if (!IsProtected(stored))
            return null;
        try
        {
            var plain = protector.Unprotect(Convert.FromBase64String(stored[Prefix.Length..]));
            // The decoder throws on invalid bytes rather than substituting replacement characters.
            // The decrypted buffer is zeroed whether or not decoding succeeds, but the returned
            // string is not.
            try { return new UTF8Encoding(false, true).GetString(plain); }
            finally { CryptographicOperations.ZeroMemory(plain); }
        }
        catch (Exception exception) when (exception is FormatException or CryptographicException or DecoderFallbackException)
        { return null; }
    }
}

public sealed class DpapiFieldProtector : IFieldProtector
{
    private readonly byte[] _entropy;
    /// <summary>
    /// Uses AppIdentity.Active.DpapiPurpose when no purpose is given; a blob can only be
    /// unprotected with the same entropy bytes that protected it.
    /// </summary>
    public DpapiFieldProtector(string? purpose = null) => _entropy = Encoding.UTF8.GetBytes(purpose ?? AppIdentity.Active.DpapiPurpose);
    public byte[] Protect(byte[] plain) => Crypt(plain, true);
    public byte[] Unprotect(byte[] blob) => Crypt(blob, false);

    private byte[] Crypt(byte[] data, bool protect)
    {
        // On other platforms this exception reaches ProtectedField.Unprotect as a null result,
        // while ProtectedField.Protect lets it propagate.
        if (!OperatingSystem.IsWindows()) throw new CryptographicException("DPAPI_UNAVAILABLE");
        var input = Blob.From(data);
        var entropy = Blob.From(_entropy);
        try
        {
            // UiForbidden makes DPAPI fail instead of showing any prompt.
            var ok = protect
                ? CryptProtectData(ref input, null, ref entropy, IntPtr.Zero, IntPtr.Zero, UiForbidden, out var output)
                : CryptUnprotectData(ref input, IntPtr.Zero, ref entropy, IntPtr.Zero, IntPtr.Zero, UiForbidden, out output);
            // The output blob is only valid on success, so the method throws before touching it.
            if (!ok) throw new CryptographicException(protect ? "DPAPI_PROTECT_FAILED" : "DPAPI_UNPROTECT_FAILED");
            try
            {
                var result = new byte[output.Size];
                System.Runtime.InteropServices.Marshal.Copy(output.Data, result, 0, output.Size);
                return result;
            }
            finally
            {
                // DPAPI allocates the output with LocalAlloc, so it is wiped and then released
                // with LocalFree, not FreeHGlobal.
                for (var i = 0; i < output.Size; i++) System.Runtime.InteropServices.Marshal.WriteByte(output.Data, i, 0);
                _ = LocalFree(output.Data);
            }
        }
        finally { input.Free(); entropy.Free(); }
    }

    private const int UiForbidden = 0x1;
    [System.Runtime.InteropServices.DllImport("crypt32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern bool CryptProtectData(ref Blob dataIn, string? description, ref Blob entropy, IntPtr reserved, IntPtr prompt, int flags, out Blob dataOut);
    [System.Runtime.InteropServices.DllImport("crypt32.dll", SetLastError = true)]
    private static extern bool CryptUnprotectData(ref Blob dataIn, IntPtr description, ref Blob entropy, IntPtr reserved, IntPtr prompt, int flags, out Blob dataOut);
    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr memory);

    /// <summary>
    /// The field order, size then pointer, matches the native DATA_BLOB layout the imports expect.
    /// </summary>
    private struct Blob
    {
        public int Size;
        public IntPtr Data;
        public static Blob From(byte[] bytes)
        {
            // At least one byte is allocated so that empty input still gets a valid pointer, while
            // Size stays 0.
            var blob = new Blob { Size = bytes.Length, Data = System.Runtime.InteropServices.Marshal.AllocHGlobal(Math.Max(1, bytes.Length)) };
            System.Runtime.InteropServices.Marshal.Copy(bytes, 0, blob.Data, bytes.Length);
            return blob;
        }
        public readonly void Free()
        {
            for (var i = 0; i < Size; i++) System.Runtime.InteropServices.Marshal.WriteByte(Data, i, 0);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(Data);
        }
    }
}

internal sealed record LegacyCatalogState(string Catalog, long Sequence, string KeyId, string Digest, string VerifiedAt, string ExpiresAt);
internal sealed record LegacyData(int SchemaVersion, IReadOnlyList<KeyValuePair<string, string>> Settings, string? ReleaseStateJson, IReadOnlyList<HistoryEvent> Events, IReadOnlyList<LegacyCatalogState> Catalogs);

internal static class LegacySqliteReader
{
    /// <summary>
    /// Returns null when the file is missing, lacks the settings or events table, or hits one of
    /// the caught exception types.
    /// </summary>
    public static LegacyData? Read(string path)
    {
        if (!File.Exists(path)) return null;
        try
        {
            // Read-only mode leaves the legacy file unchanged; with pooling off, no pooled handle
            // keeps the file open after disposal.
            var builder = new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false };
            using var connection = new SqliteConnection(builder.ToString());
            connection.Open();
            var tables = Strings(connection, "SELECT name FROM sqlite_master WHERE type = 'table'").ToHashSet(StringComparer.Ordinal);
            if (!tables.Contains("settings") || !tables.Contains("events")) return null;
            // The version is the highest migration number, or 0 when the table is absent or empty.
            // For example, rows 1, 2 and 5 give 5.
            var version = tables.Contains("schema_migrations") ? (int)Convert.ToInt64(Scalar(connection, "SELECT coalesce(max(version), 0) FROM schema_migrations") ?? 0L, CultureInfo.InvariantCulture) : 0;
            var settings = new List<KeyValuePair<string, string>>();
            string? release = null;
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT key, value_json FROM settings";
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    var key = reader.GetString(0);
                    // The release state is kept apart as raw JSON. Other keys are kept only if
                    // SettingsCodec.Keys lists them, and the rest are dropped.
                    if (key == "update.releaseState") release = reader.GetString(1);
                    else if (SettingsCodec.Keys.Contains(key)) settings.Add(new KeyValuePair<string, string>(key, reader.GetString(1)));
                }
            }
            var events = new List<HistoryEvent>();
            using (var command = connection.CreateCommand())
            {
                // Takes the newest 1000 rows, with id breaking ties on equal timestamps. Rows with
                // an unparseable time or payload are skipped, so fewer may result, and times
                // without an offset are read as UTC.
                command.CommandText = "SELECT event_code, occurred_at, safe_payload_json FROM events ORDER BY occurred_at DESC, id DESC LIMIT 1000";
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    if (!DateTimeOffset.TryParse(reader.GetString(1), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var occurred)) continue;
                    if (ReadPayload(reader.GetString(2)) is { } payload)
                        events.Add(new HistoryEvent(occurred, reader.GetString(0), payload.Text, payload.Kind, false));
                }
            }
            var catalogs = new List<LegacyCatalogState>();
            // The multi-catalog table takes precedence; the older single-row table is mapped to a
            // catalog named "packages".
            if (tables.Contains("catalog_states"))
            {
                using var command = connection.CreateCommand();
                command.CommandText = "SELECT catalog, sequence, key_id, digest, verified_at, expires_at FROM catalog_states";
                using var reader = command.ExecuteReader();
                while (reader.Read()) catalogs.Add(new LegacyCatalogState(reader.GetString(0), reader.GetInt64(1), reader.GetString(2), reader.GetString(3), reader.GetString(4), reader.GetString(5)));
            }
            else if (tables.Contains("catalog_state"))
            {
                using var command = connection.CreateCommand();
                command.CommandText = "SELECT sequence, key_id, digest, verified_at, expires_at FROM catalog_state WHERE singleton = 1";
                using var reader = command.ExecuteReader();
                if (reader.Read()) catalogs.Add(new LegacyCatalogState("packages", reader.GetInt64(0), reader.GetString(1), reader.GetString(2), reader.GetString(3), reader.GetString(4)));
            }
            return new LegacyData(version, settings, release, events, catalogs);
        }
        catch (Exception exception) when (exception is SqliteException or InvalidOperationException or FormatException or OverflowException or InvalidCastException or IOException) { return null; }
    }

    /// <summary>
    /// Accepts only a JSON object with exactly the two string entries text and kind. The IsDefined
    /// check is needed because TryParse also accepts numbers, so a kind of "999" would otherwise
    /// pass. Non-string values make deserialization throw, which yields null.
    /// </summary>
    internal static (string Text, EventKind Kind)? ReadPayload(string json)
    {
        try
        {
            var payload = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
            return payload?.Count == 2 && payload.TryGetValue("text", out var text) && payload.TryGetValue("kind", out var kindText) && Enum.TryParse(kindText, out EventKind kind) && Enum.IsDefined(kind)
                ? (text, kind)
                : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Returns the raw first-column value; Read converts it to a number.
    /// </summary>
    private static object? Scalar(SqliteConnection connection, string sql) { using var command = connection.CreateCommand(); command.CommandText = sql; return command.ExecuteScalar(); }
    /// <summary>
    /// Reads the first column of every row as a string; Read uses it for the table-name lookup.
    /// </summary>
    private static List<string> Strings(SqliteConnection connection, string sql) { using var command = connection.CreateCommand(); command.CommandText = sql; using var reader = command.ExecuteReader(); var result = new List<string>(); while (reader.Read()) result.Add(reader.GetString(0)); return result; }
}
