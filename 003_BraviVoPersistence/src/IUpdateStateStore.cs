using BraviVo.Core;

namespace BraviVo.Persistence;

// Paket kataloğunun ve sürüm bildiriminin durumu ayrı ayrı saklanır.
public interface IUpdateStateStore
{
    /// <summary>
    /// Catalog state is keyed by name, with the packages catalog as the default.
    /// </summary>
    CatalogState LoadCatalogState(string catalog = "packages");
    void SaveCatalogState(CatalogVerification verification);
    CatalogState LoadReleaseState();
    void SaveReleaseState(CatalogVerification verification);
}
