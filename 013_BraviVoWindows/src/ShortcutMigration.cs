using System.Runtime.InteropServices;
using BraviVo.Core;
using static BraviVo.Windows.ShortcutMigrationResult;

namespace BraviVo.Windows;

/// <summary>
/// Yüklü bir makineyi yeni kimliğe geçirir: surumden onceki kimlikle kalan Baslat menüsü ve
/// masaüstü kisayolunu da değiştirir, hangisinden standart çalıştırıcı açılırsa açılsın adı yeni
/// olsun diye. Adı zaten yeni ise dokunmaz, içeriğine bakmadan. Eski isim başka bir programı
/// açıyorsa silmez.
/// </summary>
public sealed class ShortcutMigration
{
    /// <summary>Önceki kimlik.</summary>
    public const string OldName = "BraviVo Asistan";
    /// <summary>Yeni kimlik.</summary>
    public const string NewName = "Agrus Pusula";

    /// <summary>
    /// Denenen isim çiftleri. Demo kimliği ayrı bir adla çalıştığı için kendi çiftiyle geçer.
    /// </summary>
    public static readonly IReadOnlyList<(string Old, string New)> Renames =
    [
        (OldName, NewName),
        ("e-Dönüşüm Asistanı", NewName),
        ("e-Dönüşüm Asistanı (Demo)", NewName + " (Demo)"),
    ];

    private const string Extension = ".lnk";
    private readonly string exe;
    private readonly IReadOnlyList<string> folders;

    public ShortcutMigration(string exePath, IReadOnlyList<string> folders)
    {
        exe = exePath;
        this.folders = folders;
        Files = ShellShortcutFiles.Instance;
    }

    /// <summary>
    /// Init-only so a different IShortcutFiles can replace the shell-backed default.
    /// </summary>
    internal IShortcutFiles Files { get; init; }

    public static ShortcutMigration ForCurrentProcess() =>
        new(
            Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, AppIdentity.ExeName),
            new[] { Environment.SpecialFolder.Programs, Environment.SpecialFolder.DesktopDirectory }
                .Select(f => Environment.GetFolderPath(f))
                .Where(f => !string.IsNullOrWhiteSpace(f))
                .ToArray());

    public IReadOnlyList<ShortcutMigrationResult> Run() =>
        folders.Select(Migrate).ToArray();

    /// <summary>Bir klasördeki tüm isim çiftleri.</summary>
    public ShortcutMigrationResult Migrate(string folder)
    {
        // Every pair in Renames runs even after a failure, and the highest-ranked result wins, so
        // pairs giving Renamed, NotFound and Failed report Failed for the folder.
        var worst = NotFound;
        foreach (var (old, @new) in Renames)
        {
            var result = Migrate(folder, old, @new);
            if (Rank(result) > Rank(worst)) worst = result;
        }
        return worst;
    }

    // Üç sonuç birden tutulamaz; yıkıcı olan geriye kalanı gölgelemesin diye yoğunluk sırası.
    private static int Rank(ShortcutMigrationResult result) => result switch
    {
        Failed => 4, Renamed => 3, OldRemoved => 2, OtherTarget => 1, _ => 0,
    };

    private ShortcutMigrationResult Migrate(string folder, string oldName, string newName)
    {
        try
        {
            var oldPath = Path.Combine(folder, oldName + Extension);
            if (!Files.Exists(oldPath)) return NotFound;

            // An unreadable link yields a null target, so it counts as OtherTarget rather than
            // Failed and is left in place.
            if (!SamePath(Files.Target(oldPath), exe)) return OtherTarget;

            var newPath = Path.Combine(folder, newName + Extension);
            // If the new name already exists, that file is kept as it is and only the old one
            // goes. Copy never overwrites.
            var kept = Files.Exists(newPath);
            if (!kept) Files.Copy(oldPath, newPath);
            // Delete runs after Copy. If Copy throws, the old link survives for the next launch.
            // If Delete throws, the next run finds the new link and returns OldRemoved.
            Files.Delete(oldPath);
            return kept ? OldRemoved : Renamed;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                   or COMException or InvalidOperationException or ArgumentException
                                   or NotSupportedException)
        {
            // Kısayol kilitli ya da okunamıyor; geçişi düşürme, sonraki açılışta denenir.
            return Failed;
        }
    }

    /// <summary>
    /// Hedefi kendi exe'miz mi. Adı eski olan ama başka program açan bir kısayoldur, elle kurulmuş
    /// olanı da vardır; ikisi de dokunulmaz.
    /// </summary>
    private static bool SamePath(string? target, string exe)
    {
        if (string.IsNullOrWhiteSpace(target)) return false;
        try
        {
            // Both paths are made absolute and compared without case, so a target that differs
            // only in casing or relative segments still matches.
            return string.Equals(Path.GetFullPath(target), Path.GetFullPath(exe),
                                 StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // A malformed target never matches, so the link is treated as another program's.
            return false;
        }
    }

    public static string Describe(IReadOnlyList<ShortcutMigrationResult> results)
    {
        string[] names = ["Başlat menüsü", "masaüstü"];
        // Labels assume the Programs, Desktop order. Any further result is numbered from one, so
        // index 2 reads "klasör 3".
        return string.Join(", ", results.Select((r, i) =>
            (i < names.Length ? names[i] : $"klasör {i + 1}") + ": " + Word(r)));
    }

    private static string Word(ShortcutMigrationResult result) => result switch
    {
        NotFound => "eski kısayol yok",
        OtherTarget => "eski kısayol başka programı açıyor, dokunulmadı",
        Renamed => "eski kısayol yeni adıyla yazıldı",
        OldRemoved => "yeni kısayol zaten vardı, eskisi kaldırıldı",
        _ => "değiştirilemedi, sonraki açılışta denenecek",
    };
}

/// <summary>
/// Dosya erişimi, test için ayrı.
/// </summary>
internal sealed class ShellShortcutFiles : IShortcutFiles
{
    public static readonly ShellShortcutFiles Instance = new();

    public bool Exists(string path) => File.Exists(path);

    public string? Target(string path)
    {
        try
        {
            return ShellLinks.Read(path)?.Target;
        }
        catch (Exception e) when (e is COMException or IOException or UnauthorizedAccessException
                                   or InvalidCastException)
        {
            return null;
        }
    }

    public void Copy(string from, string to) => File.Copy(from, to, overwrite: false);
    public void Delete(string path) => File.Delete(path);
}
