using System.Text;
using BraviVo.Core;

namespace BraviVo.Windows;

/// <summary>
/// The one-shot handoff an "open this application" link leaves behind: a
/// one-word request, taken by whichever process of this product is running
/// and deleted in the same breath.
///
/// The file is never an answer, only a question: it names an entry this client
/// already holds, and <see cref="AppLinks"/> resolves that name against the
/// catalog. Nothing in it can add an entry.
///
/// Sentinels, because "open this application" has three outcomes and one of
/// them carries no id: <c>*</c> is the whole page, <c>-</c> is the answer for
/// an id the catalog does not list, and anything else is resolved through the
/// catalog.
/// </summary>
public static class AppLinkHandoff
{
    private const string PageOnly = "*";
    private const string NotListed = "-";

    /// <summary>A longer file is deleted without its contents being read.</summary>
    private const int MaxBytes = 64;

    public static string EventName => AppIdentity.Active.OpenAppsEvent;

    public static string DefaultPath => AppIdentity.DataPath("uygulama-istegi.txt");

    public static void Write(string path, AppLinkRequest request)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // NotListed wins over any AppId, and a null AppId is written as the whole-page sentinel.
        var value = request.NotListed ? NotListed : request.AppId ?? PageOnly;
        // No BOM, because Take only trims whitespace and a leading BOM would stop the sentinels
        // from matching.
        File.WriteAllText(path, value, new UTF8Encoding(false));
    }

    /// <summary>
    /// One-shot: whatever was there is gone after this returns, parseable or
    /// not. <c>null</c> means the file could not be read — the bare page is a
    /// request too, not an absence.
    /// </summary>
    public static AppLinkRequest? Take(string path, AppCatalog catalog)
    {
        string raw;
        try
        {
            using (var stream = new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
            {
                // Oversized contents are never read, but the file is still deleted below.
                if (stream.Length > MaxBytes)
                {
                    raw = "";
                }
                else
                {
                    var bytes = new byte[stream.Length];
                    stream.ReadExactly(bytes);
                    raw = Encoding.UTF8.GetString(bytes).Trim();
                }
            }
            // Runs after the stream is closed; if the delete fails, the request is dropped as null
            // even though it was read.
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A missing file also lands here, since FileNotFoundException is an IOException.
            return null;
        }

        // After trimming, the sentinels must match exactly; anything else goes to the catalog.
        return raw switch
        {
            PageOnly => new AppLinkRequest(null),
            NotListed => new AppLinkRequest(null) { NotListed = true },
            _ => AppLinks.ForApp(raw, catalog),
        };
    }
}
