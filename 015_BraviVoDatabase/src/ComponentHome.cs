namespace BraviVo.Database;

using System.Security.Principal;

// Bileşen kurulum kökü veri kökünün altında ASCII değilse,
// ortak uygulama verisindeki kullanıcıya özel yedek klasöre aktarılır.
public sealed class ComponentHome
{
    private readonly string _dataRoot;
    private readonly string _localAppData;
    private readonly SecurityIdentifier _user;

    public ComponentHome(
        string dataRoot, string localAppData, string commonAppData, SecurityIdentifier user, string component = "veritabani")
    {
        _dataRoot = dataRoot;
        _localAppData = localAppData;
        _user = user;
        FallbackFolder = Path.Combine(commonAppData, "BraviVo", "Pusula", UserFolder.Name(user));
        var defaultInstallRoot = Path.Combine(dataRoot, "bilesenler", component);
        // A data root path that is not ASCII sends component installs to the fallback folder.
        UsesFallbackForComponent = !PgLayout.IsAscii(defaultInstallRoot);
        InstallRoot = UsesFallbackForComponent
            ? Path.Combine(FallbackFolder, "bilesenler", component)
            : defaultInstallRoot;
    }

    // Veri kökü ASCII ise bileşen onun altına kurulur; değilse yedek klasörün
    // altına (yükleyiciler önce PrepareInstallRoot() çağırır).
    public string InstallRoot { get; }

    public string FallbackFolder { get; }
    public bool UsesFallbackForComponent { get; }

    public string? EnsureFallback() => UserFolder.Ensure(FallbackFolder, _user);

    // Küme tabanları sırayla: veri kökü, yerel uygulama verisi ve yedek klasör.
    // Yedek klasör, create false ise ya da hazırlanıp doğrulanabildiyse döner.
    public IEnumerable<string> ClusterBases(bool create = true)
    {
        yield return Path.Combine(_dataRoot, "veri");
        yield return Path.Combine(_localAppData, "BraviVo", "p");
        // With create true, the fallback folder is returned only when preparing and verifying it
        // succeeded; otherwise it is left out of the list.
        if (!create || EnsureFallback() is null)
        {
            yield return FallbackFolder;
        }
    }

    // Yedek kök kullanılıyorsa klasör hazırlanıp doğrulanır; null = sorun yok.
    public string? PrepareInstallRoot()
    {
        return UsesFallbackForComponent ? EnsureFallback() : null;
    }
}
