using System.Data.Common;

namespace BraviVo.Core.Plugins;

/// <summary>
/// Eklentinin verisini siler: önce PostgreSQL şeması, sonra uygulama kabı profili ve yerel
/// dosyalar. Dönüş: silinemeyen veri varsa hata kodu, yoksa null.
/// </summary>
public sealed class PluginDataRemover(
    Func<IPluginSchemaDatabase?> database,
    Func<bool> clusterMayExist,
    Action<string> deleteProfile,
    IDiagnosticLog log,
    Func<string, string?> removeOutside) : IPluginDataRemover
{
    public async Task<string?> RemoveAsync(string pluginId, string schema, CancellationToken cancellationToken)
    {
        if (database() is { } db)
        {
            var (code, lease) = await db.AcquireAsync(cancellationToken).ConfigureAwait(false);
            if (code is not null || lease is null)
            {
                log.Write(DiagnosticLevel.Warning, "eklenti:" + pluginId, "EKLENTI_VERI_SILINEMEDI " + code);
                return "EKLENTI_VERI_SILINEMEDI";
            }
            try
            {
                using (lease) await db.DropAsync(schema, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is DbException or IOException or InvalidOperationException or ArgumentException)
            {
                log.Write(DiagnosticLevel.Warning, "eklenti:" + pluginId, "EKLENTI_VERI_SILINEMEDI " + DiagnosticLine.Describe(ex));
                return "EKLENTI_VERI_SILINEMEDI";
            }
        }
        // Without a database the schema can't be dropped; a cluster that may still hold it keeps
        // the removal from counting as done.
        else if (clusterMayExist()) return "EKLENTI_VERI_SILINEMEDI";
        deleteProfile(pluginId);
        return removeOutside(pluginId);
    }
}
