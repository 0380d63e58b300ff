namespace BraviVo.Database;

/// <summary>Sürüm dizinindeki programı bir duman komutuyla çalıştırır; çıktıda işaret görülürse sağlıklıdır.</summary>
public sealed class ProcessComponentHealth(IPgToolRunner runner, string executable, string arguments, string marker) : IComponentHealth
{
    public async Task<(bool Healthy, string? Detail)> CheckAsync(string versionDirectory, CancellationToken cancellationToken)
    {
        var program = Path.Combine(versionDirectory, executable);
        if (!File.Exists(program)) return (false, executable + " yok");
        var (exit, output) = await runner.RunAsync(program, arguments, TimeSpan.FromSeconds(30),
            new Dictionary<string, string>(), cancellationToken).ConfigureAwait(false);
        return exit == 0 && output.Contains(marker, StringComparison.Ordinal)
            ? (true, null)
            : (false, $"çıkış {exit}: " + string.Join(" | ", output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).TakeLast(3)));
    }
}
