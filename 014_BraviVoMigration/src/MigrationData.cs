using System.Security.Cryptography;
using System.Text.Json;
using BraviVo.Persistence;
using Microsoft.Data.Sqlite;

namespace BraviVo.Migration;

/// <summary>
/// Veri ağacının ve veritabanının kopyası, alanların yeni anahtarla korunması ve doğrulama.
/// </summary>
internal static class MigrationData
{
    /// <summary>SQLite's side files, as suffixes of the database file name.</summary>
    public static readonly IReadOnlyList<string> DatabaseSidecars = ["-wal", "-shm", "-journal"];

    /// <summary>Register columns kept as "dp1:" envelopes (store version 6).</summary>
    private static readonly string[] ProtectedColumns =
        ["firm_name", "holder_name", "firm_vkn", "holder_tckn", "contact_email", "contact_phone"];

    /// <summary>Every file under root with its length and digest; excluded names count only at the top level.</summary>
    public static IReadOnlyList<TreeFile> List(string root, IReadOnlySet<string> excludedTop, IReadOnlySet<string> excludedFiles)
    {
        if (!Directory.Exists(root)) return [];
        var files = new List<TreeFile>();
        foreach (var path in Directory.EnumerateFiles(root, "*", new EnumerationOptions
                 { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint }))
        {
            var relative = Path.GetRelativePath(root, path);
            var top = relative.Split(Path.DirectorySeparatorChar)[0];
            if (top == relative ? excludedFiles.Contains(top) : excludedTop.Contains(top)) continue;
            using var stream = File.OpenRead(path);
            files.Add(new TreeFile(relative, stream.Length, Convert.ToHexStringLower(SHA256.HashData(stream))));
        }
        return files.OrderBy(file => file.Relative, StringComparer.Ordinal).ToList();
    }

    public static IReadOnlyList<TreeFile> CopyTree(MigrationFileSystem fs, string from, string to,
        IReadOnlyList<TreeFile> files, Action<string>? checkpoint, CancellationToken cancellationToken)
    {
        var copied = new List<TreeFile>();
        foreach (var file in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            copied.Add(CopyFile(fs, Path.Combine(from, file.Relative), Path.Combine(to, file.Relative), file.Relative));
            checkpoint?.Invoke("file-copied");
        }
        return copied;
    }

    /// <summary>Byte copy; the digest is of the bytes read, so a later check of the target catches a bad write.</summary>
    public static TreeFile CopyFile(MigrationFileSystem fs, string source, string destination, string relative)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        using var input = fs.OpenRead(source);
        using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[81920];
        long length = 0;
        int read;
        while ((read = input.Read(buffer)) > 0)
        {
            hash.AppendData(buffer, 0, read);
            output.Write(buffer, 0, read);
            length += read;
        }
        output.Flush(flushToDisk: true);
        return new TreeFile(relative, length, Convert.ToHexStringLower(hash.GetHashAndReset()));
    }

    public static string Sha256(MigrationFileSystem fs, string path)
    {
        using var stream = fs.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    /// <summary>SQLite online backup, so the pages still in the work copy's WAL are included.</summary>
    public static void BackupDatabase(string source, string destination)
    {
        using (var from = Open(source))
        using (var to = Open(destination))
            from.BackupDatabase(to);
    }

    /// <summary>Fields the old key can read are protected again with the new key; the rest stay as they are.</summary>
    public static void Reprotect(string database, IFieldProtector oldProtector, IFieldProtector newProtector)
    {
        string? Again(string? stored) => stored is not null && ProtectedField.Unprotect(oldProtector, stored) is { } plain
            ? ProtectedField.Protect(newProtector, plain) : null;

        using var connection = Open(database);
        using var transaction = connection.BeginTransaction();
        var columns = Columns(connection, "cert_register").Intersect(ProtectedColumns).ToArray();
        foreach (var (id, row) in Register(connection, columns))
        {
            for (var i = 0; i < columns.Length; i++)
            {
                if (Again(row[i]) is not { } value) continue;
                using var update = connection.CreateCommand();
                update.CommandText = $"UPDATE cert_register SET {columns[i]} = $value WHERE id = $id";
                update.Parameters.AddWithValue("$value", value);
                update.Parameters.AddWithValue("$id", id);
                update.ExecuteNonQuery();
            }
        }
        if (Again(HashKey(connection)) is { } key)
        {
            using var update = connection.CreateCommand();
            update.CommandText = "UPDATE settings SET value_json = $value WHERE key = 'certs.hashKey'";
            update.Parameters.AddWithValue("$value", JsonSerializer.Serialize(key));
            update.ExecuteNonQuery();
        }
        transaction.Commit();
    }

    /// <summary>
    /// Same tables and row counts on both sides; each protected field reads back the same under the
    /// new key, and one the old key cannot read is carried byte for byte.
    /// </summary>
    public static DatabaseSummary VerifyDatabase(string work, string staged, IFieldProtector oldProtector, IFieldProtector newProtector)
    {
        using var left = Open(work);
        using var right = Open(staged);
        var tables = Tables(left);
        if (!tables.SequenceEqual(Tables(right))) throw new MigrationFailure("GOC_VERIFY_DB_TABLES", false);
        long rows = 0;
        foreach (var table in tables)
        {
            var count = Count(left, table);
            if (count != Count(right, table)) throw new MigrationFailure("GOC_VERIFY_DB_ROWS", false);
            rows += count;
        }

        bool Same(string? before, string? after, ref bool unreadable)
        {
            if (before is null || !ProtectedField.IsProtected(before)) return before == after;
            var plain = ProtectedField.Unprotect(oldProtector, before);
            if (plain is null) unreadable = true;
            return plain is null ? before == after : after is not null && ProtectedField.Unprotect(newProtector, after) == plain;
        }

        var columns = Columns(left, "cert_register").Intersect(ProtectedColumns).ToArray();
        var moved = Register(right, columns).ToDictionary(r => r.Id, r => r.Fields, StringComparer.Ordinal);
        int records = 0, unreadableRecords = 0;
        foreach (var (id, fields) in Register(left, columns))
        {
            var unreadable = false;
            if (!moved.TryGetValue(id, out var after) ||
                Enumerable.Range(0, columns.Length).Any(i => !Same(fields[i], after[i], ref unreadable)))
                throw new MigrationFailure("GOC_VERIFY_DB_FIELDS", false);
            records++;
            if (unreadable) unreadableRecords++;
        }
        var ignored = false;
        if (!Same(HashKey(left), HashKey(right), ref ignored)) throw new MigrationFailure("GOC_VERIFY_DB_FIELDS", false);
        return new DatabaseSummary(tables.Count, rows, records, unreadableRecords);
    }

    /// <summary>The copy must hold exactly the copied files, and the source must still be what was copied.</summary>
    public static string? VerifyTree(MigrationFileSystem fs, string from, string to, IReadOnlyList<TreeFile> copied,
        IReadOnlySet<string> excludedTop, IReadOnlySet<string> excludedFiles)
    {
        var expected = copied.OrderBy(file => file.Relative, StringComparer.Ordinal).ToList();
        return List(from, excludedTop, excludedFiles).SequenceEqual(expected) &&
               List(to, excludedTop, excludedFiles).SequenceEqual(expected)
            ? null : "GOC_VERIFY_FILES";
    }

    public static string? CompareTrees(MigrationFileSystem fs, string left, string right,
        IReadOnlySet<string> excludedTop, IReadOnlySet<string> excludedFiles) =>
        List(left, excludedTop, excludedFiles).SequenceEqual(List(right, excludedTop, excludedFiles))
            ? null : "GOC_VERIFY_FILES_CHANGED";

    /// <summary>The update signature state (anti-rollback) goes with the data; the rest of "updates" is a cache.</summary>
    public static void CarrySignatureState(string fromUpdates, string toUpdates)
    {
        var state = Path.Combine(fromUpdates, "imza-durumu.json");
        if (!File.Exists(state)) return;
        Directory.CreateDirectory(toUpdates);
        File.Copy(state, Path.Combine(toUpdates, "imza-durumu.json"), overwrite: true);
    }

    private static SqliteConnection Open(string path)
    {
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path, Mode = SqliteOpenMode.ReadWriteCreate, Pooling = false
        }.ToString());
        connection.Open();
        return connection;
    }

    private static List<string> Tables(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%' ORDER BY name";
        using var reader = command.ExecuteReader();
        var names = new List<string>();
        while (reader.Read()) names.Add(reader.GetString(0));
        return names;
    }

    private static long Count(SqliteConnection connection, string table)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM \"" + table.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
        return (long)command.ExecuteScalar()!;
    }

    private static List<string> Columns(SqliteConnection connection, string table)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT name FROM pragma_table_info($table)";
        command.Parameters.AddWithValue("$table", table);
        using var reader = command.ExecuteReader();
        var names = new List<string>();
        while (reader.Read()) names.Add(reader.GetString(0));
        return names;
    }

    private static List<(string Id, string?[] Fields)> Register(SqliteConnection connection, string[] columns)
    {
        var rows = new List<(string, string?[])>();
        if (columns.Length == 0) return rows;
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT id, " + string.Join(", ", columns) + " FROM cert_register";
        using var reader = command.ExecuteReader();
        while (reader.Read())
            rows.Add((reader.GetString(0), columns.Select((_, i) => reader.IsDBNull(i + 1) ? null : reader.GetString(i + 1)).ToArray()));
        return rows;
    }

    private static string? HashKey(SqliteConnection connection)
    {
        if (!Tables(connection).Contains("settings")) return null;
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT value_json FROM settings WHERE key = 'certs.hashKey'";
        try { return command.ExecuteScalar() is string json ? JsonSerializer.Deserialize<string>(json) : null; }
        catch (JsonException) { return null; }
    }
}
