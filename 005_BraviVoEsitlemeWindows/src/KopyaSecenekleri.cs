/*
 * Options for a copy: cloud download, progress reports and cancellation, with a shared default.
 */
namespace BraviVo.Esitleme.Windows;

public sealed record KopyaSecenekleri
{
    public bool BulutIndir { get; init; }

    public IProgress<long>? Ilerleme { get; init; }
    public CancellationToken Iptal { get; init; }

    public static KopyaSecenekleri Varsayilan { get; } = new();
}
