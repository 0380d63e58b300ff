using System.Globalization;
using System.Xml;
using BraviVo.Core;

namespace BraviVo.Windows;

/// <summary>
/// Üçüncü taraf e-imza kitaplığının (MA3) lisans.xml dosyasından geçerlilik aralığını okur:
/// "baslangicTarihi" ve "bitisTarihi" öğelerinin ilk 10 karakteri (yyyy-MM-dd). Okunamazsa null.
/// </summary>
internal static class Ma3License
{
    public static LicenseValidity? TryReadValidity(byte[] data)
    {
        try
        {
            using var reader = XmlReader.Create(new MemoryStream(data),
                new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
            DateOnly? start = null, end = null;
            reader.Read();
            while (!reader.EOF)
            {
                // ReadElementContentAsString moves past the element itself, so only other nodes call Read.
                if (reader.NodeType == XmlNodeType.Element && reader.LocalName.Equals("baslangicTarihi", StringComparison.OrdinalIgnoreCase))
                    start ??= Date(reader.ReadElementContentAsString());
                else if (reader.NodeType == XmlNodeType.Element && reader.LocalName.Equals("bitisTarihi", StringComparison.OrdinalIgnoreCase))
                    end ??= Date(reader.ReadElementContentAsString());
                else
                    reader.Read();
            }
            return start is { } s && end is { } e ? new LicenseValidity(s, e) : null;
        }
        catch (XmlException)
        {
            return null;
        }
    }

    private static DateOnly? Date(string text) =>
        text.Trim() is { Length: >= 10 } value && DateOnly.TryParseExact(value[..10], "yyyy-MM-dd",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : null;
}
