namespace BraviVo.Database;

// DB katmanının dış araç ve gizli veri koruması için bağımlılıkları.
public interface IPgToolRunner
{
    // Aracı verilen ortam ve zaman aşımıyla çalıştırır; çıkış kodu ve çıktıyı döner.
    Task<(int ExitCode, string Output)> RunAsync(
        string exe, string arguments, TimeSpan timeout,
        IReadOnlyDictionary<string, string> environment, CancellationToken cancellationToken);
}

// PG süper kullanıcı parolasının korunması.
public interface IPgSecretProtector
{
    /// <summary>
    /// The returned blob must round-trip through Unprotect.
    /// </summary>
    byte[] Protect(byte[] plain);

    // null = okunamadı veya bozuk.
    byte[]? Unprotect(byte[] blob);
}
