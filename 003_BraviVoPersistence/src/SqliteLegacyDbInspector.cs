/*
 * Inspects and narrowly edits an existing SQLite file through ILegacyDbInspector. Each public
 * method first checks that the file exists, opens its own unpooled connection, and turns
 * SqliteException, IO, access and invalid-operation failures into null for readers or false for
 * writers. Readers open read-only: Counts is gated by an integrity check, Secrets lists gizli
 * pairs, and Setting reads one ayar value. Writers open read-write with secure_delete on. No state
 * is shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using BraviVo.Core.Plugins;
using Microsoft.Data.Sqlite;

namespace BraviVo.Persistence;

// Eski veritabanı dosyasını okuyan ve sınırlı biçimde yazan sınıf. Çekirdek eski
// dosyayla yalnızca ILegacyDbInspector sözleşmesi üzerinden konuşur.
public sealed class SqliteLegacyDbInspector : ILegacyDbInspector
{
    /// <summary>
    /// Neither mode creates a missing file, so a path that vanished after File.Exists fails here
    /// and is caught by the caller's handlers; the caller owns and disposes the returned
    /// connection.
    /// </summary>
    private static SqliteConnection Open(string path, bool write)
    {
        // Bağlantı havuzu kapalı: masaüstü uygulaması tek süreç, tek istek.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = write ? SqliteOpenMode.ReadWrite : SqliteOpenMode.ReadOnly,
            Pooling = false
        }.ToString());
        connection.Open();
        return connection;
    }

    /// <summary>
    /// A null transaction leaves the command outside any explicit transaction; writers pass theirs
    /// so each statement joins it.
    /// </summary>
    private static SqliteCommand Command(SqliteConnection c, string sql,
        SqliteTransaction? tx = null)
    {
        var command = c.CreateCommand();
        command.CommandText = sql;
        command.Transaction = tx;
        return command;
    }

    private static bool HasTable(SqliteConnection c, string name)
    {
        // ExecuteScalar yields null when no row comes back, so any row means a table of that exact
        // name exists; views and indexes do not count.
        using var cmd = Command(c, "SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = $n");
        cmd.Parameters.AddWithValue("$n", name);
        return cmd.ExecuteScalar() is not null;
    }

    public IReadOnlyDictionary<string, long>? Counts(string path)
    {
        // Dosya yoksa ya da okunamıyorsa null ile 'alınamadı' denir.
        if (!File.Exists(path)) return null;
        // quick_check önce: bozuk dosyada SELECT COUNT tablonun sayfalarını
        // okumaya kalkıp SqliteException fırlatabilir; bozuk dosya hiç içe
        // aktarma önermez.
        try
        {
            using var connection = Open(path, write: false);
            var healthy = new List<string>();
            // A damaged file can make quick_check return several message rows, so all of them are
            // collected before judging.
            using (var check = Command(connection, "PRAGMA quick_check"))
            using (var reader = check.ExecuteReader())
                while (reader.Read()) healthy.Add(reader.GetString(0));
            // SQLite sağlam dosyada tek bir "ok" satırı döner.
            if (healthy.Count != 1 || healthy[0] != "ok") return null;
            // The backslash escape makes the underscore literal: without it, a user table named
            // sqliteXdata would also be skipped, since _ matches any one character.
            var tables = new List<string>();
            using (var list = Command(connection,
                "SELECT name FROM sqlite_master WHERE type = 'table' " +
                "AND name NOT LIKE 'sqlite\\_%' ESCAPE '\\' ORDER BY name"))
            using (var reader = list.ExecuteReader())
                while (reader.Read()) tables.Add(reader.GetString(0));

            var counts = new Dictionary<string, long>(StringComparer.Ordinal);
            foreach (var table in tables.Where(name => name != "gizli"))
            {
                // Table names cannot be bound as parameters, so the name is quoted by doubling
                // inner quotes: a table named a"b becomes "a""b".
                using var cmd = Command(connection, "SELECT COUNT(*) FROM \"" +
                    table.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"");
                counts[table] = Convert.ToInt64(cmd.ExecuteScalar(),
                    CultureInfo.InvariantCulture);
            }
            return counts;
        }
        catch (SqliteException) { return null; }
        catch (Exception exception) when (exception is IOException or
            UnauthorizedAccessException or InvalidOperationException) { return null; }
    }

    public IReadOnlyList<KeyValuePair<string, string>>? Secrets(string path)
    {
        // Okunamıyorsa null; SqliteException burada yakalanır.
        if (!File.Exists(path)) return null;
        try
        {
            using var connection = Open(path, write: false);
            // `gizli` yoksa boş liste döner.
            if (!HasTable(connection, "gizli")) return Array.Empty<KeyValuePair<string, string>>();
            var secrets = new List<KeyValuePair<string, string>>();
            using var command = Command(connection, "SELECT key, value FROM gizli ORDER BY key");
            using var reader = command.ExecuteReader();
            while (reader.Read())
                if (!reader.IsDBNull(0) && !reader.IsDBNull(1))
                    secrets.Add(new KeyValuePair<string, string>(reader.GetString(0), reader.GetString(1)));
            return secrets;
        }
        catch (SqliteException) { return null; }
        catch (Exception exception) when (exception is IOException or
            UnauthorizedAccessException or InvalidOperationException) { return null; }
    }

    // Dar bir okumadır (bkz. ILegacyDbInspector.Setting): yalnız aranan anahtar
    // sorgulanır.
    public string? Setting(string path, string key)
    {
        if (!File.Exists(path)) return null;
        try
        {
            using var connection = Open(path, write: false);
            if (!HasTable(connection, "ayar")) return null;   // şemasız dosyada
            using var command = Command(connection, "SELECT value FROM ayar WHERE key = $k");
            command.Parameters.AddWithValue("$k", key);
            // The cast also gives null when the stored value is not text, such as an integer,
            // which callers cannot tell apart from a missing key.
            return command.ExecuteScalar() as string;          // yoksa null
        }
        catch (SqliteException) { return null; }
        catch (Exception exception) when (exception is IOException or
            UnauthorizedAccessException or InvalidOperationException) { return null; }
    }

    /// <summary>
    /// A null value deletes the key's row and any other value updates it; no row is inserted.
    /// Example: {a: x, b: null} updates a and deletes b; if b has no row, the delete affects 0
    /// rows, false is returned and a's update is rolled back. Empty changes return true.
    /// </summary>
    public bool RewriteSecrets(string path, IReadOnlyDictionary<string, string?> changes)
    {
        if (!File.Exists(path)) return false;
        try
        {
            using var connection = Open(path, write: true);
            using (var option = Command(connection, "PRAGMA secure_delete = ON"))
                option.ExecuteNonQuery();                       // eski değer serbest sayfada gezmesin
            using var transaction = connection.BeginTransaction();
            foreach (var (key, value) in changes)
            {
                // A missing gizli table raises SqliteException here, which yields false.
                using var command = value is null
                    ? Command(connection, "DELETE FROM gizli WHERE key = $k", transaction)
                    : Command(connection, "UPDATE gizli SET value = $v WHERE key = $k", transaction);
                command.Parameters.AddWithValue("$k", key);
                if (value is not null) command.Parameters.AddWithValue("$v", value);
                // Verilmiş her anahtarın etkilenmiş satır sayısının 1 olması gerekir.
                // İşlem commit edilmeden dispose edilirse geri alınır.
                if (command.ExecuteNonQuery() != 1) return false;
            }
            // Reached only when every key matched exactly one row.
            transaction.Commit();
            return true;
        }
        catch (SqliteException) { return false; }
        catch (Exception exception) when (exception is IOException or
            UnauthorizedAccessException or InvalidOperationException) { return false; }
    }

    public bool CleanCopy(string path)
    {
        if (!File.Exists(path)) return false;
        try
        {
            using var connection = Open(path, write: true);
            // ExecuteScalar reads only quick_check's first row, which is "ok" only on a sound
            // file; any other result returns false and leaves the file untouched.
            using (var check = Command(connection, "PRAGMA quick_check"))
                if (check.ExecuteScalar() as string != "ok") return false;
            using (var option = Command(connection, "PRAGMA secure_delete = ON"))
                option.ExecuteNonQuery();
            // A file without gizli has nothing to clean and counts as success.
            if (!HasTable(connection, "gizli")) return true;
            // Yalnız sarmal biçimdeki değerler silinir (ss:/duz:).
            using var cmd = Command(connection, "DELETE FROM gizli WHERE value LIKE 'ss:%' OR value LIKE 'duz:%'");
            // SQLite's LIKE ignores ASCII case by default, so values beginning SS: or DUZ: are
            // deleted too.
            cmd.ExecuteNonQuery();
            return true;
        }
        catch (SqliteException) { return false; }
        catch (Exception exception) when (exception is IOException or
            UnauthorizedAccessException or InvalidOperationException) { return false; }
    }
}
