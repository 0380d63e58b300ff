using BraviVo.Core.Plugins;

namespace BraviVo.Core.Plugins;

/// <summary>
/// Plugin pencerelerinin açık/kapalı durumu ve etkinlik zamanları.
/// "Boş" sayılmak için pencere kapalı OLACAK süre değil, KESİNTİSİZ
/// süredir kapalı OLMALI: beş dakikalık görev ile beş dakikalık "boş"
/// arası dönüp duruyordu; her açılış verili süreyi yeniden ısıtıyordu.
/// Pencere kapalıyken yazan iş de boşta sayılmaz. Ayrıntı: DESIGN.md 27.
/// </summary>
public sealed class PluginIdleTracker
{
    /// <summary>
    /// Open-window count per plugin; several pages of one plugin can be open, so the plugin counts
    /// as open until the count reaches zero.
    /// </summary>
    private readonly Dictionary<string, int> _open =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Moment the last window closed (or first observation); idle time is measured from here.
    /// Absent while a window is open.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _closedAt =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Last time the plugin reported busy while closed; cleared on open and stop so old work never
    /// delays a later idle check.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _lastBusy =
        new(StringComparer.Ordinal);

    private readonly object _gate = new();
    private Func<DateTimeOffset> now;

    /// Pencere kapalı kalıp da «çalışıyor görünen» eklenti bu kadar
    /// süre geçtikten sonra yine de boşta sayılır.
    public static readonly TimeSpan BusyCeiling = TimeSpan.FromMinutes(60);

    /// <summary>
    /// The clock is injectable so idle and ceiling timing can be tested without waiting.
    /// </summary>
    public PluginIdleTracker(Func<DateTimeOffset>? now = null)
    {
        this.now = now ?? (() => DateTimeOffset.UtcNow);
    }

    private DateTimeOffset Now => now();

    public void PageOpened(string id)
    {
        lock (_gate)
        {
            _open[id] = _open.GetValueOrDefault(id) + 1;
            _closedAt.Remove(id);
            // Kapalıyken çalışan iş sayılmaz; sayaç pencere kapanınca başlar.
            _lastBusy.Remove(id);
        }
    }

    public void PageClosed(string id)
    {
        lock (_gate)
        {
            // A close without a matching open gives zero or less and still records a close time
            // rather than storing a negative count.
            var left = _open.GetValueOrDefault(id) - 1;

            if (left > 0)
            {
                _open[id] = left;
            }
            else
            {
                _open.Remove(id);
                _closedAt[id] = Now;
            }
        }
    }

    public void Started(string id)
    {
        lock (_gate)
        {
            // Açık pencerede sayaç pencere kapanınca başlar. Hiç açılmamış
            // ve çapası olmayan eklentide ise sayaç bu anda başlar.
            if (!_open.ContainsKey(id) && !_closedAt.ContainsKey(id))
            {
                // Only set when no anchor exists, so a restart never pushes back an earlier close
                // time.
                _closedAt[id] = Now;
            }
        }
    }

    /// Süreç çıktı: bir sonraki başlama yine temiz çapadan sayılır.
    public void Stopped(string id)
    {
        lock (_gate)
        {
            _closedAt.Remove(id);
            _lastBusy.Remove(id);
        }
    }

    public bool IsOpen(string id)
    {
        lock (_gate)
        {
            return _open.ContainsKey(id);
        }
    }

    public IReadOnlyList<string> Due(
        IEnumerable<(PluginManifest manifest, bool running)> running)
    {
        return Due(
            running.Select(r => (r.manifest, r.running, false)));
    }

    /// <remarks>
    /// busy: eklenti şu an iş yapıyor. Bu sinyal açık pencereye bağlı
    /// DEĞİLDİR; meşgul eklentinin son etkinlik zamanı güncellenir.
    /// </remarks>
    public IReadOnlyList<string> Due(
        IEnumerable<(PluginManifest manifest, bool running, bool busy)> running)
    {
        // Read once outside the lock so every plugin in one pass is judged against the same
        // instant.
        var instant = Now;

        lock (_gate)
        {
            var due = new List<string>();

            foreach (var (manifest, isRunning, busy) in running)
            {
                // Any open window keeps the plugin out, even when busy or past the ceiling.
                if (_open.ContainsKey(manifest.Id))
                {
                    continue;
                }

                // Arka planda çalışan eklenti boşta sayılmaz.
                if (manifest.Lifecycle.Background && isRunning)
                {
                    continue;
                }

                // İlk gözlem buradan: ilk kurulumda sayaç başlasın.
                if (!_closedAt.TryGetValue(manifest.Id, out var closed))
                {
                    _closedAt[manifest.Id] = instant;
                    closed = instant;
                }

                if (busy)
                {
                    // "Çalışıyor görünen" kapalı pencere bayat diye
                    // durdurulmaz; yine de kapanıştan bu yana tavan dolunca
                    // boşta sayılır.
                    _lastBusy[manifest.Id] = instant;

                    // Measured from the close, not from the last busy signal; e.g. closed at 10:00
                    // and busy every minute, it becomes due at 11:00.
                    if (instant - closed >= BusyCeiling)
                    {
                        due.Add(manifest.Id);
                    }

                    continue;
                }

                // Kapalı olduğu süre boş vaktidir; son işten bu yana da.
                var lastActivityAt = _lastBusy.TryGetValue(
                    manifest.Id,
                    out var lastBusy) && lastBusy > closed ? lastBusy : closed;

                if (instant - lastActivityAt
                    >= TimeSpan.FromMinutes(manifest.Lifecycle.IdleMinutes))
                {
                    due.Add(manifest.Id);
                }
            }

            return due;
        }
    }

}
