/*
 * Checks that an HTML rendering of a UBL invoice or despatch advice still shows the values its XML
 * carries. Expected reads the XML through prefix-bound XPath and builds labelled values,
 * formatting dates, amounts, quantities and percentages as the page is expected to print them.
 * Missing reduces the HTML to plain text with VisibleText, then looks for each value as an exact
 * ordinal substring. So the formatters here must produce exactly the characters the rendered page
 * shows, or a value present on the page is still reported missing.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.XPath;

namespace BraviVo.Core.InvoiceTemplates;

/// <summary>Every value that must survive the conversion: read from the XML,
/// then looked for in the rendered page.</summary>
public static partial class RequiredValues
{
    /// <summary>
    /// tr-TR uses '.' for thousands and ',' for decimals, so every formatter below turns invariant
    /// XML numbers such as 1234.5 into page text such as "1.234,50".
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>One compiled pattern per call would redo parsing on every
    /// template scan; the generator turns these into code at build time.</summary>
    [GeneratedRegex("<[^>]+>")] private static partial Regex Tag();
    /// <summary>
    /// Removes style and script blocks and the mo-karekod-veri div with their contents, each up to
    /// the first matching closing tag, so text inside them never counts as visible.
    /// </summary>
    [GeneratedRegex(@"<style[\s\S]*?</style>|<script[\s\S]*?</script>|<div id=""mo-karekod-veri""[^>]*>[\s\S]*?</div>",
        RegexOptions.IgnoreCase)] private static partial Regex StyleBlock();
    [GeneratedRegex(@"\s+")] private static partial Regex Space();

    /// <summary>
    /// Blocks are removed first, then every remaining tag becomes a space so adjacent cells do not
    /// fuse. Decoding comes after tag removal, so a decoded "&amp;lt;" is never taken for a tag.
    /// Whitespace runs then collapse: "&lt;td&gt;A&lt;/td&gt;&lt;td&gt;B&amp;amp;C&lt;/td&gt;"
    /// becomes " A B&amp;C ".
    /// </summary>
    public static string VisibleText(string html)
    {
        var page = Tag().Replace(StyleBlock().Replace(html, " "), " ");
        return Space().Replace(WebUtility.HtmlDecode(page), " ");
    }

    public static IReadOnlyList<string> Missing(string xml, DocumentKind kind, string html)
    {
        var visible = VisibleText(html);
        var missing = new List<string>();
        foreach (var (label, value) in Expected(xml, kind))
        {
            // Blank expected values are skipped rather than reported. The value's own whitespace
            // is collapsed the same way as the page text. The ordinal comparison means case and
            // every character must match exactly.
            if (!string.IsNullOrWhiteSpace(value) &&
                !visible.Contains(Space().Replace(value.Trim(), " "), StringComparison.Ordinal))
            {
                missing.Add(label);
            }
        }
        // Besides the XML values, the text BraviVoStrip.TextFor gives for this kind must appear on
        // the page.
        if (!visible.Contains(BraviVoStrip.TextFor(kind), StringComparison.Ordinal))
        {
            missing.Add("BraviVo kartı");
        }
        // Labels repeat (two address entries per party, one name per line), so each label is
        // reported once, keeping the order of its first failure.
        return missing.Distinct().ToArray();
    }

    /// <summary>Export and tax-free documents name the real buyer in
    /// BuyerCustomerParty, marked by a PARTYTYPE identifier; the accounting or
    /// delivery customer is then the customs office or intermediary.</summary>
    private const string ExternalBuyer =
        "cac:BuyerCustomerParty/cac:Party[cac:PartyIdentification/cbc:ID[@schemeID='PARTYTYPE']" +
        "[starts-with(.,'EXPORT') or .='TAXFREE']]";

    /// <summary>
    /// Returns labels in document order, with repeats allowed. Throws XmlException when the root
    /// element does not match the kind: an EIrsaliye kind needs a DespatchAdvice root, and any
    /// other kind needs an Invoice root.
    /// </summary>
    public static IReadOnlyList<(string Label, string Value)> Expected(string xml, DocumentKind kind)
    {
        using var reader = XmlReader.Create(new StringReader(xml), XsltSafety.ReaderSettings(XsltSandbox.MaxDocumentChars));
        var navigator = new XPathDocument(reader).CreateNavigator();
        // These prefixes are the ones every XPath below uses. An element in another namespace
        // simply yields no value.
        var ns = new XmlNamespaceManager(navigator.NameTable);
        ns.AddNamespace("inv", "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2");
        ns.AddNamespace("dsp", "urn:oasis:names:specification:ubl:schema:xsd:DespatchAdvice-2");
        ns.AddNamespace("cac", "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2");
        ns.AddNamespace("cbc", "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2");

        var list = new List<(string, string)>();
        // A missing node gives "" instead of null, so absent optional elements become blank values
        // that Missing skips.
        string V(XPathNavigator at, string path) =>
            at.SelectSingleNode(path, ns)?.Value.Trim() ?? "";
        // Each node is cloned so the navigator handed out stays on its node after the selection
        // moves on to the next match.
        IEnumerable<XPathNavigator> All(XPathNavigator at, string path) =>
            at.Select(path, ns).Cast<XPathNavigator>().Select(n => n.Clone());

        // A missing party adds the non-blank placeholder "?eksik?", so Missing flags that party's
        // label unless the page prints the placeholder. When the party has no PartyName, the name
        // falls back to the person's name parts, joined by single spaces with empty parts dropped.
        void PartyValues(XPathNavigator root, string path, string who)
        {
            var party = root.SelectSingleNode(path, ns);
            if (party is null)
            {
                list.Add((who, "?eksik?"));
                return;
            }
            var name = V(party, "cac:PartyName/cbc:Name");
            if (name.Length == 0)
            {
                name = string.Join(' ', new[]
                {
                    V(party, "cac:Person/cbc:FirstName"),
                    V(party, "cac:Person/cbc:MiddleName"),
                    V(party, "cac:Person/cbc:FamilyName"),
                }.Where(s => s.Length > 0));
            }
            list.Add((who + " unvanı / adı", name));
            list.Add((who + " VKN/TCKN", V(party, "cac:PartyIdentification/cbc:ID[@schemeID='VKN' or @schemeID='TCKN']")));
            list.Add((who + " vergi dairesi", V(party, "cac:PartyTaxScheme/cac:TaxScheme/cbc:Name")));
            list.Add((who + " adresi", V(party, "cac:PostalAddress/cbc:CityName")));
            list.Add((who + " adresi", V(party, "cac:PostalAddress/cbc:StreetName")));
        }

        // The despatch branch returns before any invoice-only checks run.
        if (kind == DocumentKind.EIrsaliye)
        {
            var dispatch = navigator.SelectSingleNode("/dsp:DespatchAdvice", ns)
                ?? throw new XmlException("NOT_DESPATCH");
            list.Add(("İrsaliye no", V(dispatch, "cbc:ID")));
            list.Add(("ETTN", V(dispatch, "cbc:UUID")));
            list.Add(("Düzenlenme tarihi", Date(V(dispatch, "cbc:IssueDate"))));
            // Issue time keeps eight characters, so "14:30:00.0000000+03:00" becomes "14:30:00".
            // Actual despatch time below keeps five, giving "14:30".
            list.Add(("Düzenlenme saati", Prefix(V(dispatch, "cbc:IssueTime"), 8)));
            list.Add(("Senaryo", V(dispatch, "cbc:ProfileID")));
            list.Add(("İrsaliye tipi", V(dispatch, "cbc:DespatchAdviceTypeCode")));
            list.Add(("“e-İrsaliye” ibaresi", "e-İrsaliye"));
            PartyValues(dispatch, "cac:DespatchSupplierParty/cac:Party", "Gönderen");
            // When an export or tax-free buyer exists, the buyer's full details come from that
            // party. The delivery customer is then only checked by name and VKN/TCKN.
            if (dispatch.SelectSingleNode(ExternalBuyer, ns) is not null)
            {
                PartyValues(dispatch, ExternalBuyer, "Alıcı");
                list.Add(("Teslim alan unvanı", V(dispatch, "cac:DeliveryCustomerParty/cac:Party/cac:PartyName/cbc:Name")));
                list.Add(("Teslim alan VKN/TCKN", V(dispatch, "cac:DeliveryCustomerParty/cac:Party/cac:PartyIdentification/cbc:ID[@schemeID='VKN' or @schemeID='TCKN']")));
            }
            else
            {
                PartyValues(dispatch, "cac:DeliveryCustomerParty/cac:Party", "Alıcı");
            }
            list.Add(("Fiili sevk tarihi", Date(V(dispatch, "cac:Shipment/cac:Delivery/cac:Despatch/cbc:ActualDespatchDate"))));
            list.Add(("Fiili sevk saati", Prefix(V(dispatch, "cac:Shipment/cac:Delivery/cac:Despatch/cbc:ActualDespatchTime"), 5)));
            list.Add(("Taşıyıcı", V(dispatch, "cac:Shipment/cac:Delivery/cac:CarrierParty/cac:PartyName/cbc:Name")));
            foreach (var plate in All(dispatch, "cac:Shipment/cac:ShipmentStage/cac:TransportMeans/cac:RoadTransport/cbc:LicensePlateID"))
            {
                list.Add(("Araç plakası", plate.Value));
            }
            foreach (var driver in All(dispatch, "cac:Shipment/cac:ShipmentStage/cac:DriverPerson"))
            {
                // Trimming removes the joining space when one name part is empty.
                list.Add(("Şoför", (V(driver, "cbc:FirstName") + " " + V(driver, "cbc:FamilyName")).Trim()));
            }
            list.Add(("Teslim adresi", V(dispatch, "cac:Shipment/cac:Delivery/cac:DeliveryAddress/cbc:CityName")));
            foreach (var line in All(dispatch, "cac:DespatchLine"))
            {
                list.Add(("Mal adı", V(line, "cac:Item/cbc:Name")));
                list.Add(("Gönderilen miktar", Quantity(V(line, "cbc:DeliveredQuantity"))));
            }
            foreach (var note in All(dispatch, "cbc:Note")) list.Add(("Not", note.Value));
            return list;
        }

        // Everything from here on applies to invoice kinds only.
        var invoice = navigator.SelectSingleNode("/inv:Invoice", ns)
            ?? throw new XmlException("NOT_INVOICE");
        list.Add(("Fatura no", V(invoice, "cbc:ID")));
        list.Add(("ETTN", V(invoice, "cbc:UUID")));
        list.Add(("Fatura tarihi", Date(V(invoice, "cbc:IssueDate"))));
        list.Add(("Fatura saati", Prefix(V(invoice, "cbc:IssueTime"), 8)));
        list.Add(("Senaryo", V(invoice, "cbc:ProfileID")));
        list.Add(("Fatura tipi", V(invoice, "cbc:InvoiceTypeCode")));
        // The expected document heading depends on both the kind and the scenario code.
        list.Add(("Belge türü ibaresi", XsltGenerator.DocumentTitle(kind, V(invoice, "cbc:ProfileID"))));
        PartyValues(invoice, "cac:AccountingSupplierParty/cac:Party", "Satıcı");
        if (invoice.SelectSingleNode(ExternalBuyer, ns) is not null)
        {
            PartyValues(invoice, ExternalBuyer, "Alıcı");
            list.Add(("Gümrük / aracı kurum unvanı", V(invoice, "cac:AccountingCustomerParty/cac:Party/cac:PartyName/cbc:Name")));
            list.Add(("Gümrük / aracı kurum VKN/TCKN", V(invoice, "cac:AccountingCustomerParty/cac:Party/cac:PartyIdentification/cbc:ID[@schemeID='VKN' or @schemeID='TCKN']")));
        }
        else
        {
            PartyValues(invoice, "cac:AccountingCustomerParty/cac:Party", "Alıcı");
        }
        foreach (var d in All(invoice, "cac:DespatchDocumentReference")) list.Add(("İrsaliye no", V(d, "cbc:ID")));
        foreach (var r in All(invoice, "cac:BillingReference/cac:InvoiceDocumentReference")) list.Add(("İade edilen fatura", V(r, "cbc:ID")));
        foreach (var line in All(invoice, "cac:InvoiceLine"))
        {
            list.Add(("Mal / hizmet adı", V(line, "cac:Item/cbc:Name")));
            list.Add(("Miktar", Quantity(V(line, "cbc:InvoicedQuantity"))));
            list.Add(("Birim fiyat", Amount(V(line, "cac:Price/cbc:PriceAmount"))));
            list.Add(("Satır tutarı", Amount(V(line, "cbc:LineExtensionAmount"))));
            // Only allowances (ChargeIndicator false) are checked, and only when their amount
            // parses and is nonzero. A zero or unparseable discount is not required on the page.
            foreach (var discount in All(line, "cac:AllowanceCharge[cbc:ChargeIndicator='false']"))
            {
                if (decimal.TryParse(V(discount, "cbc:Amount"), NumberStyles.Number,
                    CultureInfo.InvariantCulture, out var d) && d != 0)
                {
                    list.Add(("İskonto", Amount(V(discount, "cbc:Amount"))));
                }
            }
        }
        // Subtotals with CalculationSequenceNumeric -1 are excluded. A percent "18.5" is expected
        // as "%18,5".
        foreach (var tax in All(invoice, "cac:TaxTotal/cac:TaxSubtotal[not(cbc:CalculationSequenceNumeric = -1)]"))
        {
            list.Add(("KDV oranı", "%" + Percent(V(tax, "cbc:Percent"))));
            list.Add(("Vergi tutarı", Amount(V(tax, "cbc:TaxAmount"))));
            list.Add(("İstisna kodu", V(tax, "cac:TaxCategory/cbc:TaxExemptionReasonCode")));
        }
        foreach (var w in All(invoice, "cac:WithholdingTaxTotal/cac:TaxSubtotal"))
        {
            list.Add(("Tevkifat kodu", V(w, "cac:TaxCategory/cac:TaxScheme/cbc:TaxTypeCode")));
            list.Add(("Tevkifat tutarı", Amount(V(w, "cbc:TaxAmount"))));
        }
        list.Add(("Mal hizmet toplamı", Amount(V(invoice, "cac:LegalMonetaryTotal/cbc:LineExtensionAmount"))));
        list.Add(("Vergiler dahil toplam", Amount(V(invoice, "cac:LegalMonetaryTotal/cbc:TaxInclusiveAmount"))));
        list.Add(("Ödenecek tutar", Amount(V(invoice, "cac:LegalMonetaryTotal/cbc:PayableAmount"))));
        // The rate shows up to six decimals: "32.123456789" becomes "32,123457". A present but
        // unparseable rate makes decimal.Parse throw FormatException.
        var rate = V(invoice, "cac:PricingExchangeRate/cbc:CalculationRate");
        if (rate.Length > 0)
        {
            list.Add(("Döviz kuru",
                decimal.Parse(rate, CultureInfo.InvariantCulture).ToString("#,##0.######", Tr)));
        }
        foreach (var note in All(invoice, "cbc:Note"))
        {
            // A leading WordsPrefix phrase is stripped from each note before matching.
            list.Add(("Not", WordsPrefix.Replace(note.Value.Trim(), "")));
        }
        // The internet-sale statement and delivery and payment details are required only for this
        // kind.
        if (kind == DocumentKind.EArsivInternet)
        {
            list.Add(("İnternet satışı ibaresi", "Bu satış internet üzerinden yapılmıştır."));
            list.Add(("Web adresi", V(invoice, "cac:AccountingSupplierParty/cac:Party/cbc:WebsiteURI")));
            list.Add(("Ödeme tarihi", Date(V(invoice, "cac:PaymentMeans/cbc:PaymentDueDate"))));
            list.Add(("Gönderim tarihi", Date(V(invoice, "cac:Delivery/cac:Despatch/cbc:ActualDespatchDate"))));
            list.Add(("Taşıyan", V(invoice, "cac:Delivery/cac:CarrierParty/cac:PartyName/cbc:Name")));
            list.Add(("Taşıyanın VKN/TCKN", V(invoice, "cac:Delivery/cac:CarrierParty/cac:PartyIdentification/cbc:ID")));
            list.Add(("Ödeme açıklaması", V(invoice, "cac:PaymentMeans/cbc:InstructionNote")));
        }
        return list;
    }

    /// <summary>
    /// Values no longer than the limit are returned unchanged.
    /// </summary>
    private static string Prefix(string value, int length) =>
        value.Length <= length ? value : value[..length];

    /// <summary>
    /// The first ten characters in yyyy-MM-dd form become dd.MM.yyyy. Anything after them, such as
    /// a zone suffix, is dropped. Shorter strings pass through unchanged, and the separators are
    /// not checked.
    /// </summary>
    public static string Date(string iso) =>
        iso.Length >= 10 ? $"{iso[8..10]}.{iso[5..7]}.{iso[..4]}" : iso;

    /// <summary>
    /// Always two decimals: "1234.5" becomes "1.234,50". Text that does not parse is returned as
    /// is, so it must then appear verbatim.
    /// </summary>
    public static string Amount(string value) =>
        decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var d)
            ? d.ToString("#,##0.00", Tr) : value;

    /// <summary>
    /// Up to eight decimals with trailing zeros dropped: "10.500" becomes "10,5" and "1000" becomes
    /// "1.000".
    /// </summary>
    public static string Quantity(string value) =>
        decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var d)
            ? d.ToString("#,##0.########", Tr) : value;

    /// <summary>
    /// Up to two decimals, so "20" stays "20" and "18.5" becomes "18,5".
    /// </summary>
    public static string Percent(string value) =>
        decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var d)
            ? d.ToString("#,##0.##", Tr) : value;

    /// <summary>
    /// Matches one of the phrase forms at the start, each allowing dotted or dotless i in either
    /// case. It matches only when a colon or '#' follows, or whitespace and then an uppercase
    /// letter or digit; that last check stays case-sensitive. The match eats the phrase, one
    /// optional colon and the surrounding spaces, so "yazıyla: ABC" becomes "ABC", while a '#' is
    /// kept.
    /// </summary>
    public static readonly Regex WordsPrefix = new(
        @"^(?:yaz[iıİI]\s[iıİI]le|yaz[iıİI]yla|yaln[iıİI]z)(?=\s*[:#]|\s+(?-i:[\p{Lu}\d]))\s*:?\s*",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
}
