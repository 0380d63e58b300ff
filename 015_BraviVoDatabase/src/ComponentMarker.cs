namespace BraviVo.Database;

using BraviVo.Core;

/// <summary>
/// The values follow the install stages in order, from None through Active.
/// </summary>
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

/// <summary>
/// The method used to move data across a major-version change.
/// </summary>
public enum MajorStrategy
{
    DumpRestore = 0,
    PgUpgrade = 1,
}
