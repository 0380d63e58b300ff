using System.Data.Common;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BraviVo.Database;

/// <summary>
/// Kümenin parolaları: süper kullanıcı (initdb ve bakım) ve uygulamanın pusula_uyg rolü. Dosyada
/// yalnız korunmuş (DPAPI) olarak durur.
/// </summary>
public sealed class PgCredentials
{
    public const string AppUser = "pusula_uyg";

    private PgCredentials(string superUser, string superPassword, string appPassword)
    {
        SuperUser = superUser;
        SuperPassword = superPassword;
        AppPassword = appPassword;
    }

    public string SuperUser { get; }
    public string SuperPassword { get; }
    public string AppPassword { get; }

    public static PgCredentials Create() => new("pusula_yonetici", Secret(), Secret());

    private static string Secret() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));

    public void Save(string file, IPgSecretProtector protector) =>
        AtomicFile.Write(file, protector.Protect(JsonSerializer.SerializeToUtf8Bytes(new JsonObject
        {
            ["sema"] = 1,
            ["yonetici"] = SuperUser,
            ["yoneticiParolasi"] = SuperPassword,
            ["uygulamaParolasi"] = AppPassword,
        })));

    /// <summary>Dosya yoksa, çözülemezse ya da biçimsizse null.</summary>
    public static PgCredentials? Load(string file, IPgSecretProtector protector)
    {
        try
        {
            if (!File.Exists(file) || protector.Unprotect(File.ReadAllBytes(file)) is not { } plain) return null;
            using var document = JsonDocument.Parse(plain);
            var root = document.RootElement;
            return root.GetProperty("sema").GetInt32() == 1
                ? new(root.GetProperty("yonetici").GetString()!, root.GetProperty("yoneticiParolasi").GetString()!,
                    root.GetProperty("uygulamaParolasi").GetString()!)
                : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException
                                   or KeyNotFoundException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>Uygulama soketi üzerinden bağlantı; <paramref name="host"/> süper kullanıcıyla, değilse uygulama rolüyle.</summary>
    public string ConnectionString(PgLayout layout, bool host, string database) => new DbConnectionStringBuilder
    {
        ["Host"] = layout.SocketDirectoryForward,
        ["Port"] = layout.Port,
        ["Database"] = database,
        ["Username"] = host ? SuperUser : AppUser,
        ["Password"] = host ? SuperPassword : AppPassword,
    }.ConnectionString;
}
