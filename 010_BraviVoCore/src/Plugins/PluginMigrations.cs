/*
 * Builds a plugin's ordered SQL migration list from a list of hashed file paths, keeping only
 * files that sit directly inside the data's migrations folder. Each kept file must have a
 * versioned name, is read from disk under count and size caps, must match its listed SHA-256, and
 * must decode as strict UTF-8 without a BOM. The versions must then run 1, 2, 3 with no gaps, and
 * there must be at least SchemaVersion of them. Any failure returns Ok false with a code and an
 * empty list.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace BraviVo.Core.Plugins;

public sealed record PluginMigrationSet(
    bool Ok,
    string Code,
    IReadOnlyList<PluginMigration> Migrations);

public static partial class PluginMigrations
{
    /// <summary>
    /// The 501st matching file fails, because the count is checked before adding.
    /// </summary>
    public const int MaxFiles = 500;

    /// <summary>
    /// Göçlerin toplamı için de sınır: tek tek sınırda kalan parçalar
    /// birleşince bu boyutu aşamaz.
    /// </summary>
    public const int MaxBytes = 4 * 1024 * 1024;

    /// <summary>
    /// Four digits, underscore, 1 to 60 lowercase letters, digits or underscores, then ".sql",
    /// anchored to the whole name: "0001_init.sql" gives v "0001", while "1_init.sql" and
    /// "0001_Init.sql" fail.
    /// </summary>
    [GeneratedRegex(
        @"\A(?<v>[0-9]{4})_[a-z0-9_]{1,60}\.sql\z",
        RegexOptions.CultureInvariant)]
    private static partial Regex FileName();

    public static PluginMigrationSet Collect(
        string codeDirectory,
        PluginData data,
        IReadOnlyList<(string path, string sha256)> verifiedFiles)
    {
        const string ok = "EKLENTI_GOC_TAMAM";

        // "migrations", "/migrations/" and "migrations/" all give the prefix "migrations/".
        var folder = data.MigrationsFolder.Trim('/') + "/";
        // Sorted keys give ascending versions for the gap check and the result.
        var migrations = new SortedDictionary<int, PluginMigration>();
        long total = 0;

        foreach (var (path, hash) in verifiedFiles)
        {
            if (!path.StartsWith(folder, StringComparison.Ordinal))
            {
                continue;
            }

            var name = path[folder.Length..];

            // A file in a subfolder fails the whole set instead of being skipped.
            if (name.Contains('/'))
            {
                return Fail("EKLENTI_GOC_DOSYA", path);
            }

            var match = FileName().Match(name);

            if (!match.Success)
            {
                return Fail("EKLENTI_GOC_DOSYA", path);
            }

            // Four ASCII digits always parse; "0000" gives 0, which the next check rejects.
            var version = int.Parse(match.Groups["v"].Value, CultureInfo.InvariantCulture);

            // Two names with the same version, such as 0002_a.sql and 0002_b.sql, fail as an
            // ordering error.
            if (version < 1 || migrations.ContainsKey(version))
            {
                return Fail("EKLENTI_GOC_SIRA", path);
            }

            if (migrations.Count >= MaxFiles)
            {
                return Fail("EKLENTI_GOC_DOSYA", "sayi");
            }

            var absolute = Path.Combine(
                codeDirectory,
                path.Replace('/', Path.DirectorySeparatorChar));

            byte[] bytes;

            try
            {
                using var stream = new FileStream(
                    absolute,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read);

                // The running total only grows while each file passes, so three 1.5 MB files pass
                // at 1.5 and 3 MB, and the third fails at 4.5 MB.
                if (stream.Length > MaxBytes ||
                    (total += stream.Length) > MaxBytes)
                {
                    return Fail("EKLENTI_GOC_BUYUK", path);
                }

                bytes = new byte[stream.Length];
                stream.ReadExactly(bytes);
            }
            catch (Exception exception)
                when (exception is IOException or UnauthorizedAccessException)
            {
                return Fail("EKLENTI_GOC_OKUNAMADI", path);
            }

            // The hash covers the bytes actually read, and the comparison ignores case, so an
            // uppercase listed hash still matches.
            var computed = Convert.ToHexStringLower(
                System.Security.Cryptography.SHA256.HashData(bytes));

            if (!string.Equals(computed, hash, StringComparison.OrdinalIgnoreCase))
            {
                return Fail("EKLENTI_KOD_BUTUNLUK", path);
            }

            string text;

            try
            {
                text = new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(bytes);
            }
            catch (DecoderFallbackException)
            {
                return Fail("EKLENTI_GOC_DOSYA", path);
            }

            // Strict decoding keeps a leading BOM as U+FEFF, so a file that starts with one is
            // rejected.
            if (text.Length > 0 && text[0] == '\uFEFF')
            {
                return Fail("EKLENTI_GOC_DOSYA", path);
            }

            migrations[version] = new PluginMigration(version, path, text, computed);
        }

        // Each ascending key must equal its position, so the versions 1, 2, 4 fail at 4.
        var expected = 1;

        foreach (var version in migrations.Keys)
        {
            if (version != expected)
            {
                return Fail(
                    "EKLENTI_GOC_SIRA",
                    version.ToString(CultureInfo.InvariantCulture));
            }

            expected++;
        }

        // SchemaVersion 3 with only two files fails.
        if (migrations.Count < data.SchemaVersion)
        {
            return Fail(
                "EKLENTI_GOC_EKSIK",
                $"{data.SchemaVersion} > {migrations.Count}");
        }

        // Files 1 to 5 with SchemaVersion 3 return only 1 to 3.
        return new PluginMigrationSet(
            true,
            ok,
            migrations.Values.Where(x => x.Version <= data.SchemaVersion).ToArray());

        PluginMigrationSet Fail(string code, string path) =>
            new(false, code, Array.Empty<PluginMigration>());
    }
}
