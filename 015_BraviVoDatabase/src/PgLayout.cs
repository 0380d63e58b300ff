namespace BraviVo.Database;

/// <summary>
/// Bir kümenin yerleşimi: küme kökü <c>&lt;taban&gt;\pg</c>, veri <c>pg\data</c>, kimlik
/// <c>pg\kimlik.dpapi</c>; ikililer bileşen sürüm dizininin <c>bin</c> klasöründe. Sunucu yalnız iki
/// Unix soketi dinler: uygulamanınki ve eklentilerinki.
/// </summary>
public sealed record PgLayout(string BaseDirectory, string ComponentDirectory, int Port)
{
    /// <summary>AF_UNIX yolu (sun_path) 108 baytlıktır; sonda NUL kalır.</summary>
    public const int MaxSocketPath = 107;

    public string BinDirectory => Path.Combine(ComponentDirectory, "bin");
    public string Executable(string tool) => Path.Combine(BinDirectory, tool + ".exe");
    public string ClusterRoot => Path.Combine(BaseDirectory, "pg");
    public string DataDirectory => Path.Combine(ClusterRoot, "data");
    public string StagingDirectory => Path.Combine(ClusterRoot, "data.kurulum");
    public string LogDirectory => Path.Combine(ClusterRoot, "log");
    public string CredentialFile => Path.Combine(ClusterRoot, "kimlik.dpapi");
    public string PasswordFile => Path.Combine(ClusterRoot, "initdb.pw");
    public string PostmasterPid => Path.Combine(DataDirectory, "postmaster.pid");
    public string SocketDirectory => Path.Combine(ClusterRoot, "soket");
    public string SocketDirectoryForward => Forward(SocketDirectory);
    public string SocketFile => Path.Combine(SocketDirectory, SocketName);
    public string PluginSocketDirectory => Path.Combine(ClusterRoot, "eklenti");
    public string PluginSocketDirectoryForward => Forward(PluginSocketDirectory);
    public string PluginSocketFile => Path.Combine(PluginSocketDirectory, SocketName);

    private string SocketName => ".s.PGSQL." + Port.ToString(System.Globalization.CultureInfo.InvariantCulture);

    internal static string Forward(string path) => path.Replace('\\', '/');

    /// <summary>Sırayla ilk uygun taban seçilir; hiçbiri uygun değilse ilk engelin kodu döner.</summary>
    public static (PgLayout? Layout, string? Blocked) Choose(IEnumerable<string> bases, string componentDirectory, int port = 54329)
    {
        string? blocked = null;
        foreach (var baseDirectory in bases)
        {
            var reason = Validate(baseDirectory, componentDirectory, port);
            if (reason is null) return (new PgLayout(baseDirectory, componentDirectory, port), null);
            blocked ??= reason;
        }
        return (null, blocked ?? "PG_PATH_INVALID");
    }

    /// <summary>
    /// Tam yollar, ASCII (PostgreSQL Windows'ta ASCII olmayan yolları güvenle açamaz), soket
    /// dosyaları AF_UNIX sınırında ve port ayrıcalıksız aralıkta olmalı; sorun yoksa null.
    /// </summary>
    public static string? Validate(string baseDirectory, string componentDirectory, int port)
    {
        if (port is < 1024 or > 65535) return "PG_PORT_INVALID";
        if (!Path.IsPathFullyQualified(baseDirectory) || !Path.IsPathFullyQualified(componentDirectory)) return "PG_PATH_INVALID";
        if (!IsAscii(baseDirectory) || !IsAscii(componentDirectory)) return "PG_PATH_NOT_ASCII";
        var layout = new PgLayout(baseDirectory, componentDirectory, port);
        return Math.Max(layout.SocketFile.Length, layout.PluginSocketFile.Length) > MaxSocketPath
            ? "PG_SOCKET_PATH_TOO_LONG"
            : null;
    }

    public static bool IsAscii(string path) => path.All(char.IsAscii);
}
