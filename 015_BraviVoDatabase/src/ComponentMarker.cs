/*
 * Defines the component stage and upgrade strategy enums, a health-check contract, and a reader
 * for the JSON marker file stored in a version directory. Read turns that marker into an
 * InstalledPgComponent and returns null for a missing, oversized or malformed file. That lets
 * callers such as the rollback scan skip unusable directories instead of handling exceptions.
 */
namespace BraviVo.Database;

using BraviVo.Core;

public enum ComponentStage
{
    None = 0,
    Downloading = 1,
    Verified = 2,
    Unpacked = 3,
    Active = 4,
}
public interface IComponentHealth
{
    // Sürüm dizinindeki kurulumun sağlıklı olup olmadığını denetler;
    // Detail sağlıksız durumun ayrıntısıdır.
    Task<(bool Healthy, string? Detail)> CheckAsync(
        string versionDirectory, CancellationToken cancellationToken);
}

public enum MajorStrategy
{
    DumpRestore = 0,
    PgUpgrade = 1,
}

/// <summary>Sürüm dizinindeki KURULDU işaretçisi: kurulumun sürümü, sırası, ana hattı ve zamanı.</summary>
public static class ComponentMarker
{
    public const string FileName = "KURULDU";

    /// <summary>İşaretçi yoksa, 16 KiB'tan büyükse ya da biçimsizse null.</summary>
    public static InstalledPgComponent? Read(string versionDirectory, ComponentProfile profile)
    {
        try
        {
            var marker = Path.Combine(versionDirectory, FileName);
            // The 16 KiB cap is checked before reading, so an oversized file is never loaded into
            // memory.
            if (!File.Exists(marker) || new FileInfo(marker).Length > 16 * 1024) return null;
            using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllBytes(marker));
            var root = document.RootElement;
            var version = root.GetProperty("surum").GetString();
            // The version must satisfy the profile and the timestamp must parse with invariant
            // culture. A time without an offset is taken as UTC, and every result is normalized to
            // UTC.
            return profile.IsVersion(version) && DateTimeOffset.TryParse(root.GetProperty("kuruldu").GetString(),
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var at)
                ? new InstalledPgComponent(version!, root.GetProperty("sira").GetInt64(), root.GetProperty("pgAna").GetInt32(), at)
                : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException
                                   or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            // A missing property (KeyNotFoundException), a wrong JSON value kind
            // (InvalidOperationException) and a number that does not fit (FormatException) all end
            // here as null instead of propagating.
            return null;
        }
    }
}
