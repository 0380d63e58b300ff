using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.XPath;

namespace BraviVo.Core.InvoiceTemplates;

/// <summary>
/// The GİB karekod of a document (Karekod Standardı Kılavuzu 1.2): the embedded qrcode.js, the
/// template cell that writes the document's karekod content and draws it, and the content a
/// document must carry, so a rendering can be checked against it.
/// </summary>
public static partial class Karekod
{
    /// <summary>qrcode.js (MIT), embedded as shipped and never altered.</summary>
    public static string Library => LibraryText.Value;

    private static readonly Lazy<string> LibraryText = new(() =>
    {
        using var stream = typeof(Karekod).Assembly.GetManifestResourceStream("BraviVo.Sablon.qrcode.min.js")
            ?? throw new InvalidOperationException("TEMPLATE_QRCODE_MISSING");
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    });

    /// <summary>Draws the hidden content into the cell; does nothing where scripts are off.</summary>
    private const string Draw =
        "(function(){var k=document.getElementById(\"mo-karekod\"),v=document.getElementById(\"mo-karekod-veri\");" +
        "if(!k||!v||typeof QRCode==\"undefined\")return;k.innerHTML=\"\";" +
        "new QRCode(k,{text:v.textContent||v.innerText,width:150,height:150,correctLevel:QRCode.CorrectLevel.M});})();";

    /// <summary>SHA-256 of the only script bodies a template may carry: the library and the drawing line.</summary>
    public static IReadOnlySet<string> AllowedScripts => Allowed.Value;

    private static readonly Lazy<IReadOnlySet<string>> Allowed = new(() =>
        new HashSet<string>(StringComparer.Ordinal) { Sha(Library), Sha(Draw) });

    /// <summary>SHA-256 of the UTF-8 text, upper-case hex.</summary>
    public static string Sha(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    private const string Identity = "/cac:Party/cac:PartyIdentification/cbc:ID[@schemeID='VKN' or @schemeID='TCKN']";

    /// <summary>The VAT subtotals; each writes its base and tax under its rate.</summary>
    private const string VatRows = "cac:TaxTotal/cac:TaxSubtotal[cac:TaxCategory/cac:TaxScheme/cbc:TaxTypeCode='0015']";

    /// <summary>The fields before the VAT rows, relative to the document element.</summary>
    private static (string Key, string Path)[] Head(bool despatch) => despatch
        ?
        [
            ("vkntckn", "cac:DespatchSupplierParty" + Identity), ("avkntckn", "cac:DeliveryCustomerParty" + Identity),
            ("senaryo", "cbc:ProfileID"), ("tip", "cbc:DespatchAdviceTypeCode"), ("tarih", "cbc:IssueDate"),
            ("no", "cbc:ID"), ("ettn", "cbc:UUID"),
        ]
        :
        [
            ("vkntckn", "cac:AccountingSupplierParty" + Identity), ("avkntckn", "cac:AccountingCustomerParty" + Identity),
            ("senaryo", "cbc:ProfileID"), ("tip", "cbc:InvoiceTypeCode"), ("tarih", "cbc:IssueDate"),
            ("no", "cbc:ID"), ("ettn", "cbc:UUID"), ("parabirimi", "cbc:DocumentCurrencyCode"),
            ("malhizmettoplam", "cac:LegalMonetaryTotal/cbc:LineExtensionAmount"),
        ];

    /// <summary>The invoice fields after the VAT rows.</summary>
    private static readonly (string Key, string Path)[] Tail =
        [("vergidahil", "cac:LegalMonetaryTotal/cbc:TaxInclusiveAmount"), ("odenecek", "cac:LegalMonetaryTotal/cbc:PayableAmount")];

    /// <summary>
    /// The template cell, evaluated on the document element: a placeholder the script replaces,
    /// the karekod content as a hidden JSON text, and the drawing script.
    /// </summary>
    public static string Cell(bool despatch)
    {
        static string Field(string separator, string key, string path) =>
            $"<xsl:text>{separator}\"{key}\":\"</xsl:text><xsl:value-of select=\"normalize-space({path})\"/><xsl:text>\"</xsl:text>";

        var sb = new StringBuilder("<div class=\"karekod-alan\"><div id=\"mo-karekod\"><div class=\"karekod-not\">Karekod</div></div>");
        sb.Append("<div id=\"mo-karekod-veri\" style=\"display:none\">");
        var head = Head(despatch);
        for (int i = 0; i < head.Length; i++)
            sb.Append(Field(i == 0 ? "{" : ",", head[i].Key, head[i].Path));
        if (!despatch)
        {
            sb.Append($"<xsl:for-each select=\"{VatRows}\">")
              .Append("<xsl:text>,\"kdvmatrah(</xsl:text><xsl:value-of select=\"normalize-space(cbc:Percent)\"/>")
              .Append("<xsl:text>)\":\"</xsl:text><xsl:value-of select=\"normalize-space(cbc:TaxableAmount)\"/><xsl:text>\"</xsl:text>")
              .Append("<xsl:text>,\"hesaplanankdv(</xsl:text><xsl:value-of select=\"normalize-space(cbc:Percent)\"/>")
              .Append("<xsl:text>)\":\"</xsl:text><xsl:value-of select=\"normalize-space(cbc:TaxAmount)\"/><xsl:text>\"</xsl:text>")
              .Append("</xsl:for-each>");
            foreach (var (key, path) in Tail)
                sb.Append(Field(",", key, path));
        }
        sb.Append("<xsl:text>}</xsl:text></div>");
        sb.Append($"<script type=\"text/javascript\"><![CDATA[{Draw}]]></script></div>");
        return sb.ToString();
    }

    [GeneratedRegex(@"<div id=""mo-karekod-veri""[^>]*>(?<json>[\s\S]*?)</div>")]
    private static partial Regex Written();

    /// <summary>The karekod content a rendered page carries, or null when it has none.</summary>
    public static string? WrittenJson(string html)
    {
        var match = Written().Match(html);
        return match.Success ? WebUtility.HtmlDecode(match.Groups["json"].Value) : null;
    }

    /// <summary>The karekod content the document calls for, built as <see cref="Cell"/> writes it.</summary>
    public static string ExpectedJson(string xml, DocumentKind kind)
    {
        bool despatch = kind == DocumentKind.EIrsaliye;
        using var reader = XmlReader.Create(new StringReader(xml), XsltSafety.ReaderSettings(XsltSandbox.MaxDocumentChars));
        var navigator = new XPathDocument(reader).CreateNavigator();
        var ns = new XmlNamespaceManager(navigator.NameTable);
        ns.AddNamespace("inv", "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2");
        ns.AddNamespace("dsp", "urn:oasis:names:specification:ubl:schema:xsd:DespatchAdvice-2");
        ns.AddNamespace("cac", "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2");
        ns.AddNamespace("cbc", "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2");
        var root = navigator.SelectSingleNode(despatch ? "/dsp:DespatchAdvice" : "/inv:Invoice", ns)
            ?? throw new XmlException(despatch ? "NOT_DESPATCH" : "NOT_INVOICE");

        // The same XPath 1.0 normalize-space the template applies, so both sides read alike.
        string V(XPathNavigator at, string path) => (string)at.Evaluate($"normalize-space({path})", ns);
        var sb = new StringBuilder();
        void Add(string key, string value) =>
            sb.Append(sb.Length == 0 ? '{' : ',').Append('"').Append(key).Append("\":\"").Append(value).Append('"');

        foreach (var (key, path) in Head(despatch))
            Add(key, V(root, path));
        if (!despatch)
        {
            foreach (XPathNavigator tax in root.Select(VatRows, ns))
            {
                var percent = V(tax, "cbc:Percent");
                Add($"kdvmatrah({percent})", V(tax, "cbc:TaxableAmount"));
                Add($"hesaplanankdv({percent})", V(tax, "cbc:TaxAmount"));
            }
            foreach (var (key, path) in Tail)
                Add(key, V(root, path));
        }
        return sb.Append('}').ToString();
    }
}
