/*
 * Gives exclusive access per file path by pairing an in-process semaphore with a file opened
 * without sharing. Dene waits on the semaphore, then retries the open until one overall deadline
 * passes, returning null on timeout; Al turns null into an exception. Dispose closes the file,
 * then frees the semaphore.
 */
using System.Collections.Concurrent;

namespace BraviVo.Esitleme.Depo;

/// <summary>Süreçlerarası kilit: süreç içinde yol başına bir SemaphoreSlim, süreçler arasında
/// FileShare.None ile açık tutulan kilit dosyası. Kilit dosyası silinmez.</summary>
public sealed class DepoKilidi : IDisposable
{
    public static readonly TimeSpan YazmaBekleme = TimeSpan.FromSeconds(30);

    /// <summary>Yol başina süreç içi kapı.</summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Kapilar =
        new(StringComparer.OrdinalIgnoreCase);

    private FileStream? _akis;
    private SemaphoreSlim? _kapi;

    private DepoKilidi(FileStream akis, SemaphoreSlim kapi) { _akis = akis; _kapi = kapi; }

    public static DepoKilidi? Dene(string yol, TimeSpan bekle)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(yol)!);
        var baslangic = Environment.TickCount64;
        // Negative waits become zero and long ones are capped at int.MaxValue ms; time spent on
        // the semaphore counts against this same budget.
        var kalan = bekle < TimeSpan.Zero
            ? 0L
            : (long)Math.Min(bekle.TotalMilliseconds, int.MaxValue);
        var kapi = Kapilar.GetOrAdd(Path.GetFullPath(yol), _ => new SemaphoreSlim(1, 1));
        if (!kapi.Wait(TimeSpan.FromMilliseconds(kalan))) return null;
        try
        {
            for (var deneme = 0; ; deneme++)
            try
            {
                return new DepoKilidi(
                    new FileStream(yol, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None,
                        bufferSize: 1),
                    kapi);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                var kalanMs = kalan - (Environment.TickCount64 - baslangic);
                if (kalanMs <= 0) { kapi.Release(); return null; }
                // The back-off grows 5, 10, 15 ms and so on per failed open, capped at 60 ms and
                // at the remaining time.
                Thread.Sleep((int)Math.Min(kalanMs, Math.Min(60, 5 + deneme * 5)));
            }
        }
        catch { kapi.Release(); throw; }
    }

    public static DepoKilidi Al(string yol, TimeSpan bekle)
        => Dene(yol, bekle) ?? throw new DepoKilitliHatasi();

    public void Dispose()
    {
        // Interlocked.Exchange ile tek seferlik: ayni nesneyi paylasan iki eszamanli Dispose yine de
        // SemaphoreSlim'i tam bir kez serbest birakir.
        Interlocked.Exchange(ref _akis, null)?.Dispose();
        // The file is already closed here, so the waiter released next can open it.
        Interlocked.Exchange(ref _kapi, null)?.Release();
    }
}
