using BraviVo.Core;
using BraviVo.Core.Plugins;
using BraviVo.Presentation.Maintenance;
using BraviVo.Presentation.Mvvm;

namespace BraviVo.Presentation.ViewModels;

public sealed partial class ShellViewModel : ObservableObject
{
    /// <summary>Uygulamalar sayfasının yenileme işi: kurulu masaüstü uygulamaları yeniden gözlenir.</summary>
    private Task Job() => ObserveAllAppsAsync();

    /// <summary>Adım tamamlandıysa true: yıldız adımı bir yıldızlı, güncelleme adımı verilmiş bir tercih, diğerleri kayıtlı işaret.</summary>
    private bool IsFirstStepDone(string id) => id switch
    {
        FirstSteps.Star => Favorites.Count > 0,
        FirstSteps.UpdateChoice => SafeLoadSettings().CurrentUpdateConsentFor(PluginsAvailable) is not null,
        _ => SafeLoadSettings().FirstStepsDone?.Contains(id, StringComparer.Ordinal) == true,
    };

    /// <summary>
    /// Çalışan ve sayfa açılmadan hemen önce yeniden denetlenen yardımcılar: işin gerektirdiği, başlatılabilen
    /// (hizmet ya da süreç) ve şu an çalışan yardımcılar.
    /// </summary>
    public IReadOnlyList<HelperProfile> HelpersToRecheck(PortalProfile profile)
    {
        if (_helpers is null || Snapshot?.Helpers is not { } observed) return Array.Empty<HelperProfile>();
        return profile.Requires
            .Select(requirement => (Profile: Catalog.Helpers.Find(requirement), Observed: observed.FirstOrDefault(o => o.Id == requirement)))
            .Where(x => x.Profile?.Kind is HelperKind.Service or HelperKind.Process
                && x.Observed?.State is HelperRuntime.Live or HelperRuntime.Reachable or HelperRuntime.Ready)
            .Select(x => x.Profile!)
            .ToArray();
    }

    /// <summary>İşin gerektirdiği katalog yardımcılarının bu bilgisayardaki durumu ve resmî sayfası.</summary>
    private IReadOnlyList<MaintenanceItem> MaintenanceItems(PortalProfile profile)
    {
        var observed = Snapshot?.Helpers ?? [];
        return [.. profile.Requires.Select(Catalog.Helpers.Find).OfType<HelperProfile>().Select(helper =>
            new MaintenanceItem(helper,
                observed.FirstOrDefault(o => o.Id == helper.Id)?.State switch
                {
                    null or HelperRuntime.NotInstalled or HelperRuntime.NotAvailable => MaintenanceStatus.Missing,
                    _ => MaintenanceStatus.Ready,
                },
                helper.OfficialPage))];
    }

    /// <summary>Katalogdaki sürüm kurulu olandan yeniyse true; kurulu sürüm bilinmiyorsa false.</summary>
    private bool NewerOnCatalog(InstallerPackage package) =>
        InstalledVersion(package) is { } installed && !InstallPostcheck.AtLeast(installed, package.Version);

    private static PluginCardPhase PluginPhaseFor(PluginPrepareStage stage) => stage switch
    {
        PluginPrepareStage.Downloading => PluginCardPhase.Downloading,
        PluginPrepareStage.Verifying => PluginCardPhase.Verifying,
        _ => PluginCardPhase.Installing,
    };

    /// <summary>Katalog kurulu sürümü kapatıyorsa (geri çekildi ya da güncelleme zorunlu) true.</summary>
    private bool CatalogStopsInstalled(string id)
    {
        if (!PluginsAvailable) return false;
        var manager = _plugins!.Manager;
        return manager.Store.Installed(id) is { } installed
            && manager.Standing(id, installed.Manifest.Version) is PluginStanding.Withdrawn or PluginStanding.UpdateRequired;
    }

    /// <summary>
    /// Yeni bir eklentiyi başlatmadan önce yer açar: sekmesi kapanmış, arka planda çalışma izni olmayan ve
    /// işlemi sürmeyen, hâlâ çalışan eklentiler durdurulur.
    /// </summary>
    private async Task MakeRoomAsync(string id)
    {
        foreach (var other in _pluginCards.Keys.Where(k => k != id).ToArray())
        {
            if (TabFor(other) is not null || RunsInBackground(other) || OperationHolds(other)) continue;
            if (_plugins!.State(other) is PluginState.Starting or PluginState.Running or PluginState.Unresponsive)
                await _plugins.StopAsync(other);
        }
    }

    /// <summary>Hazırlanan paketi kurar; sonucu kartta ve geçmişte gösterir.</summary>
    private async Task CommitCoreAsync(PluginCardViewModel card, PluginPrepared prepared, IReadOnlySet<string>? granted, bool automatic)
    {
        card.SetPhase(PluginCardPhase.Installing);
        var result = await Task.Run(() => _plugins!.Manager.Commit(prepared, granted));
        _log.Write(result.Ok ? DiagnosticLevel.Info : DiagnosticLevel.Warning, "eklentiler", "Kurulum " + card.Id + ": " + result.Code);
        card.SetPhase(PluginCardPhase.Idle);
        if (!result.Ok)
        {
            if (!automatic) card.SetMessage("Uygulama kurulamadı. " + PluginTexts.Code(result.Code), error: true);
        }
        else
        {
            AddEvent(prepared.IsUpdate ? "eklenti.guncellendi" : "eklenti.kuruldu",
                prepared.Manifest.Name + " " + prepared.Manifest.Version + (prepared.IsUpdate ? " sürümüne güncellendi." : " kuruldu."), EventKind.Install);
        }
        RebuildPlugins();
    }
}
