using System.Reflection;
using System.Text;
using System.Xml;

namespace BraviVo.Core.InvoiceTemplates;

/// <summary>
/// The bundled demo documents the Preview is rendered against: an e-Fatura, an
/// e-Arşiv invoice to a person, an invoice for a sale on the internet and a
/// despatch advice (e-İrsaliye). They are UBL-TR instances embedded as resources.
/// </summary>
public static class SampleDocuments
{
    /// <summary>
    /// The four fixed samples in load order; For picks from these by key or kind.
    /// </summary>
    public static IReadOnlyList<SampleDocument> Preview => Embedded.Value;

    /// <summary>The bundled preview samples plus every other embedded sample.</summary>
    public static IReadOnlyList<SampleDocument> All => AllEmbedded.Value;

    /// <summary>The sample rendered for one document kind.</summary>
    public static SampleDocument For(DocumentKind kind, bool earsiv = false)
        => kind == DocumentKind.EArsiv || kind == DocumentKind.EFatura && earsiv
            ? Preview.First(s => s.Key == "earsiv")
            : Preview.First(s => s.Kind == kind);

    /// <summary>
    /// Reads one embedded sample; a missing resource throws rather than yielding an empty document.
    /// </summary>
    private static SampleDocument Load(string key, DocumentKind kind, string title)
    {
        using var stream = typeof(SampleDocuments).Assembly
                .GetManifestResourceStream($"BraviVo.Sablon.Ornek.{key}.xml")
            ?? throw new InvalidOperationException("TEMPLATE_SAMPLE_MISSING");
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return new SampleDocument(key, kind, title, reader.ReadToEnd());
    }

    /// <summary>
    /// Which document kind a sample's root element belongs to: a despatch advice is an
    /// e-İrsaliye, an invoice an e-Fatura; any other root, or malformed XML, has none.
    /// </summary>
    public static DocumentKind? KindOf(string xml)
    {
        // Malformed XML is caught below and reported as no kind, so callers can tell it apart from
        // a kind.
        try
        {
            using var reader = XmlReader.Create(new StringReader(xml), XsltSafety.ReaderSettings(XsltSandbox.MaxDocumentChars));
            var root = System.Xml.Linq.XDocument.Load(reader);
            const string inv = "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2";
            const string des = "urn:oasis:names:specification:ubl:schema:xsd:DespatchAdvice-2";
            // Root names are matched with their UBL namespaces, so an Invoice element in another
            // namespace is not an invoice.
            if (root.Root?.Name == System.Xml.Linq.XName.Get("DespatchAdvice", des))
            {
                return DocumentKind.EIrsaliye;
            }

            if (root.Root?.Name != System.Xml.Linq.XName.Get("Invoice", inv))
            {
                return null;
            }

            // The profile is read but not used: every invoice root maps to e-Fatura whatever its
            // profile.
            _ = root.Root.Element(
                System.Xml.Linq.XName.Get(
                    "ProfileID",
                    "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2"))?.Value;
            return DocumentKind.EFatura;
        }
        catch (XmlException)
        {
            return null;
        }
    }

    /// <summary>
    /// Lazy, so resources are read once, on first use, and shared by Preview, For and All.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<SampleDocument>> Embedded = new(() =>
        new[]
        {
            Load("efatura", DocumentKind.EFatura, "Ticari fatura · iki KDV oranı · iskonto"),
            Load("earsiv", DocumentKind.EFatura, "e-Arşiv · kişi alıcı · nakit"),
            Load("earsiv-internet", DocumentKind.EArsivInternet, "İnternet satışı · kişi alıcı · kargo"),
            Load("eirsaliye", DocumentKind.EIrsaliye, "Sevk irsaliyesi · araç ve şoför"),
        });

    // The preview samples plus every other sample embedded under Sablon/Ornek,
    // discovered by resource name.
    private static readonly Lazy<IReadOnlyList<SampleDocument>> AllEmbedded = new(() =>
    {
        // Starts from the preview samples so their titles and kinds win over discovery.
        var all = new List<SampleDocument>(Embedded.Value);
        foreach (var name in typeof(SampleDocuments).Assembly.GetManifestResourceNames()
                     .Where(n => n.StartsWith("BraviVo.Sablon.Ornek.", StringComparison.Ordinal)
                                 && n.EndsWith(".xml", StringComparison.Ordinal))
                     .Order(StringComparer.Ordinal))
        {
            // StartsWith/EndsWith match the strings the length below is measured from.
            var key = name[
                "BraviVo.Sablon.Ornek.".Length..^".xml".Length];
            // Keys already present, including the four preview ones, are skipped, so each key
            // appears once.
            if (all.Any(s => s.Key == key))
            {
                continue;
            }

            using var stream = typeof(SampleDocuments).Assembly.GetManifestResourceStream(name)!;
            using var reader = new StreamReader(stream, Encoding.UTF8);
            var xml = reader.ReadToEnd();
            // A discovered sample whose root is neither invoice nor despatch advice stops the
            // whole list from loading; its title is its key.
            all.Add(new SampleDocument(key, KindOf(xml) ?? throw new InvalidOperationException($"TEMPLATE_SAMPLE_KIND {key}"), key, xml));
        }

        return all;
    });
}
