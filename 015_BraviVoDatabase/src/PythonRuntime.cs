namespace BraviVo.Database;

using BraviVo.Core;

// Dosya bütünlüğü ComponentRuntime'daki tek zincire taşındı; bu dosya
// eski çağrı yüzeyini koruyan ince katmandır.
public static class PythonRuntime
{
    /// <summary>
    /// The runner script must appear in the signed list, or verification fails with RUNNER_MISSING.
    /// </summary>
    public const string RunnerFile = "Lib/site-packages/pusula_calistir.py";

    public static (string? Error, ComponentRuntime.Held Held) VerifyAndHold(
        string versionDirectory, ComponentProfile? profile = null) =>
        ComponentRuntime.VerifyAndHold(versionDirectory, profile ?? ComponentProfile.Python, RunnerFile);
}
