using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using BraviVo.Core;

namespace BraviVo.Windows;

/// Yerel günlük teknik kayıt: her gün için ayrı bir dosya. Süresi geçenler
/// günün ilk yazımında silinir; dosya UTF-8 olarak okunmalıdır. Kayıt hatası
/// hiçbir kullanıcı mesajını bozmaz.
public sealed class FileDiagnosticLog : IDiagnosticLog, IDiagnosticLogFolder, IDisposable
{
    public const int RetentionDays = 14;
    public const long MaxBytesPerDay = 5 * 1024 * 1024;
    public const int MaxReportBytes = 512 * 1024;
    /// <summary>
    /// Matches both pusula- and asistan- names, so pruning removes both, though only pusula- files
    /// are written and read.
    /// </summary>
    private static readonly Regex OwnFile =
        new(@"\A(?:pusula|asistan)-(\d{8})\.log\z", RegexOptions.CultureInvariant);
    private static readonly UTF8Encoding Utf8 = new(false);

    private readonly Func<DateTimeOffset> _now;
    private readonly object _gate = new();
    private DateOnly? _day;
    private long _bytes;
    private bool _capped;
    private bool _disposed;

    /// <param name="now">Test saati; verilmezse yerel saat.</param>
    public FileDiagnosticLog(string directory, Func<DateTimeOffset>? now = null)
    {
        Directory = directory;
        _now = now ?? (() => DateTimeOffset.Now);
    }

    /// <summary>Günlük tanılama günlüğü için kullanıcıya gösterilecek kurallı yol.</summary>
    public static string DefaultDirectory => AppIdentity.DataPath("logs");

    public string Directory { get; }
    public string CurrentFile => PathFor(DateOnly.FromDateTime(_now().DateTime));

    public void Write(DiagnosticLevel level, string area, string message)
    {
        try
        {
            var at = _now();
            var bytes = Utf8.GetBytes(DiagnosticLine.Format(at, level, area, message) + "\r\n");
            lock (_gate)
            {
                if (_disposed) return;
                var day = DateOnly.FromDateTime(at.DateTime);
                if (_day != day) StartDay(day, at);          // gün değişimi ve temizlik
                                                             // Günlük kayıt en çok MaxBytesPerDay olur; dolunca bir bildirim satırı bırakıp
                                                             // gün sonuna kadar yazılmaz. Günün başlığı bunun üstüne yazılmaz.
                if (_capped) return;
                // The warning line is not added to _bytes, so the file can end one warning line
                // above MaxBytes; writing resumes on the next day.
                if (_bytes + bytes.Length > MaxBytes)
                {
                    _capped = true;
                    // MaxBytes / 1048576 gives 5 for the default cap; Math.Max keeps a test cap
                    // under 1 MiB from showing 0 MB.
                    Append(day, Utf8.GetBytes(DiagnosticLine.Format(at, DiagnosticLevel.Warning, "kayıt",
                        $"Günlük kayıt sınırına ulaşıldı ({Math.Max(1, MaxBytes / 1048576)} MB); bugün yeni satır yazılmayacak.") + "\r\n"));
                    return;
                }
                Append(day, bytes);                            // append + share read/write
                _bytes += bytes.Length;
            }
        }
        catch (Exception)
        {
            // Bir sonraki yazım günü diskteki gerçek durumdan yeniden kurar.
            lock (_gate) _day = null;
        }
    }

    /// <summary>
    /// Bu yordamın günlük klasörü en fazla bu boyutta okunur (512 KiB): kusursuz
    /// bir kurulumda günlük klasörü dosya başına 5 MB ve 14 gün tutulur; bölüm
    /// sonucu kırpmadan pano ve sohbet yoluyla taşınamaz.
    /// </summary>
    public string ReadRecent(TimeSpan window)
    {
        try
        {
            var now = _now();
            var from = (now - window).DateTime;
            var lines = new List<string>();
            // Every calendar day from the window start to today is read, so a one-day window at
            // 10:00 reads yesterday's and today's files.
            for (var day = DateOnly.FromDateTime(from); day <= DateOnly.FromDateTime(now.DateTime); day = day.AddDays(1))
            {
                var path = PathFor(day);
                if (!File.Exists(path)) continue;
                // Paylaşımlı salt okunur: yazıcıyı (Write) engellemeden okur; UTF-8 BOM atlanır.
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                using var reader = new StreamReader(stream, Utf8, true);
                string? line;
                while ((line = reader.ReadLine()) is not null)
                {
                    // 23 is the length of the "yyyy-MM-dd HH:mm:ss.fff" stamp; header lines and
                    // unstamped lines are dropped.
                    if (line.Length < 23) continue;
                    if (!DateTime.TryParseExact(line[..23], "yyyy-MM-dd HH:mm:ss.fff",
                            CultureInfo.InvariantCulture, DateTimeStyles.None, out var at)) continue;
                    if (at < from) continue;
                    // Dosya el değiştirmiş veya eski biçim olsa, hassas bir satır panoya taşınmaz.
                    lines.Add(line[..23] + DiagnosticLine.Redact(line[23..]));
                }
            }
            // Üst sınırı aşan kusursuz kurulum halinde en eski satırlar atlanır.
            var start = lines.Count;
            // Walks back from the newest line, charging its UTF-8 size plus 2 for CRLF, and stops
            // before 512 KiB would be passed. With 300-byte lines at 302 each, the newest 1736
            // lines (524272 bytes) are kept.
            for (var total = 0; start > 0 && total + Utf8.GetByteCount(lines[start - 1]) + 2 <= MaxReportBytes; total += Utf8.GetByteCount(lines[start - 1]) + 2, start--)
            {
            }
            return string.Join("\r\n", lines.Skip(start));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors give an empty excerpt; other exceptions reach the caller.
            return "";
        }
    }

    /// <summary>Test: Gezgin yerine bu çalıştırılır.</summary>
    internal Action<ProcessStartInfo> StartExplorer { get; init; } = start => Process.Start(start)?.Dispose();

    /// <summary>
    /// Günlük üst sınırı; normalde <see cref="MaxBytesPerDay"/>. Yaklaşık 5 MB'lık
    /// bir dosyayı yüzlerce MB doldurmak için uygulamanın bitmesini beklemenin
    /// bir anlamı yok (neden: aynı sınır hem üretimde hem testte tek doğruluk
    /// kaynağı olmalı; test ayrı bir kopya tutmayacak).
    /// </summary>
    internal long MaxBytes { get; init; } = MaxBytesPerDay;

    /// <summary>
    /// Only stops later writes; no handle stays open, because Append opens the file on each call.
    /// </summary>
    public void Dispose() { lock (_gate) _disposed = true; }

    /// <summary>
    /// Günlük klasörünü Gezgin'de gösterir (A6-tanılama). Başlatılan
    /// Gezgin PATH'e bırakılmaz: açılabilir aracı Program/PortableApp/Install gibi
    /// güvenilmeyen yerlerden taşıyabilirdi.
    /// </summary>
    public string RevealFolder()
    {
        try
        {
            System.IO.Directory.CreateDirectory(Directory);
            var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            var exe = Path.Combine(windows, "explorer.exe");
            // Explorer is run by absolute path from the Windows folder; an empty folder path or a
            // missing file fails here instead of searching PATH.
            if (windows.Length == 0 || !File.Exists(exe)) return "LOG_FOLDER_OPEN_FAILED";
            var start = new ProcessStartInfo(exe) { UseShellExecute = false };
            start.ArgumentList.Add(Directory);
            StartExplorer(start);
            return "LOG_FOLDER_OPENED";
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
                                                  or System.ComponentModel.Win32Exception
                                                  or InvalidOperationException)
        {
            return "LOG_FOLDER_OPEN_FAILED";
        }
    }

    private void StartDay(DateOnly day, DateTimeOffset now)
    {
        System.IO.Directory.CreateDirectory(Directory);
        Prune(day);
        var path = PathFor(day);
        // Starting from the file's size on disk keeps the cap across restarts on the same day.
        _bytes = File.Exists(path) ? new FileInfo(path).Length : 0;
        _capped = _bytes >= MaxBytes;
        // Only a new or empty file gets the header. The BOM is written by hand because Utf8 emits
        // none, and both count toward _bytes.
        if (_bytes == 0)                                       // üst bilgi satırı (1. bölüm)
        {
            var header = string.Create(CultureInfo.InvariantCulture,
                $"# Calvavia Pusula tanılama kaydı · {day:yyyy-MM-dd} · saat dilimi {now:zzz}\r\n") +
                "# Teknik adımlar ve hata kodları. PIN, T.C. kimlik/VKN, sertifika sahibi ve seri numarası yazılmaz; kayıt bu bilgisayarda kalır.\r\n";
            var bom = new List<byte> { 0xEF, 0xBB, 0xBF };
            bom.AddRange(Utf8.GetBytes(header));
            var bytes = bom.ToArray();
            Append(day, bytes);
            _bytes = bytes.Length;
        }
        // Set last: if pruning or the header throws, the day stays unset and the next write
        // retries.
        _day = day;
    }

    /// <summary>append + share read+write (1. bölüm); günlük yazıcı da okunabilir kalır.</summary>
    private void Append(DateOnly day, byte[] bytes)
    {
        using var stream = new FileStream(PathFor(day), FileMode.Append, FileAccess.Write,
            FileShare.ReadWrite | FileShare.Delete);
        stream.Write(bytes);
    }

    /// <summary>
    /// Yalnız kendi adlandırma biçiminde ve süresi geçmiş günlükler; bilgisayar
    /// başka işlerle de kullanılıyorsa klasördeki başka dosya silinmez (3. bölüm).
    /// CreationTime değil dosya adındaki gün: yedek geri yüklemesi çevreyi bozar.
    /// </summary>
    private void Prune(DateOnly today)
    {
        // With 14 retention days the oldest kept day is today minus 13, so today and the 13 days
        // before it survive.
        var oldest = today.AddDays(-(RetentionDays - 1));
        foreach (var path in System.IO.Directory.EnumerateFiles(Directory, "*.log", SearchOption.TopDirectoryOnly))
        {
            var match = OwnFile.Match(Path.GetFileName(path));
            if (!match.Success) continue;
            // Eight digits that form no real date are skipped and never deleted; future-dated
            // files are kept too.
            if (!DateOnly.TryParseExact(match.Groups[1].Value, "yyyyMMdd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var fileDay)) continue;
            if (fileDay >= oldest) continue;
            try
            {
                // Reparse points are left in place, and a file that cannot be deleted is skipped
                // so the rest are still pruned.
                if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0) File.Delete(path);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    private string PathFor(DateOnly day)
        => Path.Combine(Directory, "pusula-" + day.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log");
}
