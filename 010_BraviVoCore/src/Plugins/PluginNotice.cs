using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace BraviVo.Core.Plugins;

/// <summary>
/// Eklentinin kendiyle gelen aydınlatma metninin okunuşu: indirilmiş içeriğin
/// ilk dokunuşu, onay kartı için düz metne çevrim. Neyin bekleneceğine karar
/// burada DEĞİL; yalnızca diskten okuyup metne çevirir.
/// </summary>
public static partial class PluginNotice
{
    /// En fazla 256 KB; üzeri KABUL EDİLMEZ, kesilmez.
    public const int MaxBytes = 256 * 1024;

    public const string Unreadable = "EKLENTI_AYDINLATMA_OKUNAMADI";

    /// Dosya kurulum dizininden TAŞMADAN okunur; bulunamıyor / geçersiz
    /// biçimde kodlanmış / üzeri MaxBytes ise Code taşınır.
    public static (string? Code, string? Notice) Read(string folder, PluginManifest manifest)
    {
        try
        {
            // The trailing separator is removed so the prefix test below can add exactly one.
            var root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
            var target = Path.GetFullPath(Path.Combine(root, manifest.Legal.NoticePath));

            if (!Directory.Exists(root) ||
                !target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                return (Unreadable, null);
            }

            var info = new FileInfo(target);

            // Checked before opening so an oversized file is never read.
            if (!info.Exists || info.Length > MaxBytes)
            {
                return (Unreadable, null);
            }

            // Walks from the file up to, but not including, the root; any reparse point on the way
            // rejects the notice so a link cannot lead outside.
            for (var node = (FileSystemInfo?)info;
                 node is not null && node.FullName.Length > root.Length;
                 node = node is FileInfo file ? file.Directory : ((DirectoryInfo)node).Parent)
            {
                if ((node.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    return (Unreadable, null);
                }
            }

            using var stream = new FileStream(
                target,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read);

            // Checked again on the open stream since the file can change after the FileInfo check.
            if (stream.Length > MaxBytes)
            {
                return (Unreadable, null);
            }

            var bytes = new byte[stream.Length];
            stream.ReadExactly(bytes);
            // Invalid UTF-8 throws ArgumentException, which the catch turns into Unreadable.
            var text = new UTF8Encoding(false, true).GetString(bytes);

            return (null, Plain(text));
        }
        catch (Exception exception)
            when (exception is IOException
                or UnauthorizedAccessException
                or ArgumentException
                or NotSupportedException)
        {
            return (Unreadable, null);
        }
    }

    /// Aydınlatma metni düz metinle verilir: BOM ve CR atılır, satır içi
    /// MARKDOWN alt kümesi atılır, denetim karakterleri çıkarılır, yan yana
    /// üç satır sonu ikiye indirilir. İçeriğin kendisinden hareketle
    /// hiçbir özellik eklenmez (gömülü HTML dahil).
    public static string Plain(string markdown)
    {
        // CRLF is replaced before lone CR so one line break does not become two.
        var lines = markdown.TrimStart('\uFEFF')
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Split('\n')
            .Select(line =>
            {
                line = Heading().Replace(line, "");
                line = Bullet().Replace(line, "• ");
                // Link becomes "text (url)" so the target stays visible instead of hidden behind
                // the text.
                line = Link().Replace(line, "$1 ($2)");
                line = line.Replace("**", "", StringComparison.Ordinal)
                    .Replace("__", "", StringComparison.Ordinal)
                    .Replace("`", "", StringComparison.Ordinal);

                // Denetim karakterleri ve yazı yönünü değiştiren
                // biçimlendiriciler çıkarılır: okunan metin göründüğünden
                // başka olmasın.
                return new string(line.Where(c =>
                    c == '\t' ||
                    !char.IsControl(c) &&
                    c is not ('\u202A' or '\u202B' or '\u202C' or '\u202D' or '\u202E'
                        or '\u2066' or '\u2067' or '\u2068' or '\u2069')).ToArray()).TrimEnd();
            });

        var text = string.Join("\n", lines);

        // Yan yana üç satır sonu kesmez; ikiye indirilir.
        while (text.Contains("\n\n\n", StringComparison.Ordinal))
        {
            text = text.Replace("\n\n\n", "\n\n", StringComparison.Ordinal);
        }

        return text.Trim();
    }

    /// <summary>
    /// Up to three leading spaces, as in Markdown; more indentation leaves the line unchanged.
    /// </summary>
    [GeneratedRegex(@"^\s{0,3}#{1,6}\s+")]
    private static partial Regex Heading();

    [GeneratedRegex(@"^\s*[-*+]\s+")]
    private static partial Regex Bullet();

    [GeneratedRegex(@"\[([^\]\n]+)\]\(([^)\s]+)\)")]
    private static partial Regex Link();
}
