namespace BraviVo.Core.Plugins;

using System.IO;
using System.Text.Json;

public sealed partial class PluginStore {
    // The deletion marker of one plugin (plugins/.silinecek/<id>.json), or null when there is none
    // or it cannot be read. A marker naming another plugin counts as none.
    public PluginDeletion? PendingDeletion(string id) {
        try {
            string path = DeletionPath(id);
            if (!File.Exists(path)) {
                return null;
            }
            using var doc = JsonDocument.Parse(File.ReadAllBytes(path));
            var root = doc.RootElement;
            var deletion = new PluginDeletion(root.GetProperty("kimlik").GetString()!, root.GetProperty("sema").GetString()!,
                root.GetProperty("ad").GetString()!, root.GetProperty("asama").GetString()!);
            return deletion.Id == id ? deletion : null;
        } catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or KeyNotFoundException or InvalidOperationException) {
            return null;
        }
    }
}
