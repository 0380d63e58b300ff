/*
 * Turns a template definition into a complete XSLT 1.0 stylesheet, as text, that renders a UBL
 * invoice or despatch advice as an A4 HTML page. Generate validates or sanitizes the definition
 * and passes it to GenerateStandard. GenerateStandard appends the root element, generated CSS, the
 * body template for the kind, shared templates, code tables and the footer-strip variables into
 * one StringBuilder, then runs Minify. The builders write the long xsl:, inv:, dsp:, cac: and cbc:
 * prefixes, while the root element declares only the short x, i or d, c and b prefixes. The sheet
 * therefore only fits its own declarations after Minify rewrites the prefixes. At render time the
 * page body, line table and totals appear only while the strip checks $mo-ok, $mo-k and $mo-z
 * hold; otherwise a fixed integrity message takes their place.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace BraviVo.Core.InvoiceTemplates;

/// <summary>
/// Generates the XSLT view for each document kind (invoice, internet-sale e-archive invoice,
/// despatch advice) from a template definition: the page layout and its styling, the code
/// tables and the integrity-checked footer strip.
/// </summary>
public static class XsltGenerator
{
    public const int GeneratorVersion = 7;

    /// <summary>
    /// Declared on the stylesheet root under the short prefix i for invoice sheets. MinifyPart
    /// rewrites every inv: written by the builders to i:, so the govde match and the mo-cerceve
    /// apply-templates resolve to this namespace.
    /// </summary>
    public const string NsInvoice = "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2";
    /// <summary>
    /// Declared as d in despatch sheets instead of the invoice namespace. Only one of the two is
    /// declared per stylesheet, so dsp: appears only in despatch output and inv: only in invoice
    /// output.
    /// </summary>
    public const string NsDespatch = "urn:oasis:names:specification:ubl:schema:xsd:DespatchAdvice-2";
    /// <summary>
    /// The aggregate-components namespace, declared as c on the root; every cac: step written by
    /// the builders becomes c: after minification.
    /// </summary>
    public const string NsCac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
    /// <summary>
    /// The basic-components namespace, declared as b on the root; cbc: steps become b:, and the
    /// reference template r that Minify appends is already written with b:.
    /// </summary>
    public const string NsCbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";

    private const string YaziFold = "translate(substring(normalize-space(.),1,9),'ABCÇDEFGĞHIİJKLMNOÖPRSŞTUÜVYZ','abcçdefgğhıijklmnoöprsştuüvyz')";

    /// <summary>
    /// Inserted as is into an xsl:comment in the page head, so it reaches the rendered HTML as a
    /// comment. MinifyPart removes only literal XML comments, so this text survives minification.
    /// </summary>
    private const string MitAttribution = "qrcode.js (https://github.com/example-author/qrcodejs), GİB UBL-TR 1.2.1 paketindeki kopya, değiştirilmeden. The MIT License (MIT). Copyright (c) 2012 example-author. Permission is hereby granted, free of charge, to any person obtaining a copy of this software and associated documentation files (the \"Software\"), to deal in the Software without restriction, including without limitation the rights to use, copy, modify, merge, publish, distribute, sublicense, and/or sell copies of the Software, and to permit persons to whom the Software is furnished to do so, subject to the following conditions: The above copyright notice and this permission notice shall be included in all copies or substantial portions of the Software. THE SOFTWARE IS PROVIDED \"AS IS\", WITHOUT WARRANTY OF ANY KIND, EXPRESS OR IMPLIED, INCLUDING BUT NOT LIMITED TO THE WARRANTIES OF MERCHANTABILITY, FITNESS FOR A PARTICULAR PURPOSE AND NONINFRINGEMENT. IN NO EVENT SHALL THE AUTHORS OR COPYRIGHT HOLDERS BE LIABLE FOR ANY CLAIM, DAMAGES OR OTHER LIABILITY, WHETHER IN AN ACTION OF CONTRACT, TORT OR OTHERWISE, ARISING FROM, OUT OF OR IN CONNECTION WITH THE SOFTWARE OR THE USE OR OTHER DEALINGS IN THE SOFTWARE.";

    // Code-table lookups shared by all documents: plain name, code with name, date-aware value
    // and a one-line party summary.
    private const string AdLookup =
        "<xsl:template name=\"st-ad\">\r\n <xsl:param name=\"t\"/>\r\n <xsl:param name=\"k\"/>\r\n" +
        " <xsl:variable name=\"v\" select=\"substring-before(substring-after($t,concat('|',$k,'=')),'|')\"/>\r\n" +
        " <xsl:choose>\r\n  <xsl:when test=\"$v != ''\"><xsl:value-of select=\"$v\"/></xsl:when>\r\n  <xsl:otherwise><xsl:value-of select=\"$k\"/></xsl:otherwise>\r\n </xsl:choose>\r\n</xsl:template>\r\n" +
        "<xsl:template name=\"st-kodlu\">\r\n <xsl:param name=\"t\"/>\r\n <xsl:param name=\"k\"/>\r\n" +
        " <xsl:variable name=\"a\" select=\"substring-before(substring-after($t,concat('|',$k,'=')),'|')\"/>\r\n" +
        " <xsl:variable name=\"v\"><xsl:choose><xsl:when test=\"starts-with($a,'#')\"><xsl:value-of select=\"substring-before(substring-after($t,concat('|',substring($a,2),'=')),'|')\"/></xsl:when><xsl:otherwise><xsl:value-of select=\"$a\"/></xsl:otherwise></xsl:choose></xsl:variable>\r\n" +
        " <xsl:value-of select=\"$k\"/><xsl:if test=\"$v != ''\"><xsl:text> · </xsl:text><xsl:value-of select=\"$v\"/></xsl:if>\r\n</xsl:template>\r\n" +
        "<xsl:template match=\"*\" mode=\"v\">\r\n <xsl:choose>\r\n" +
        "  <xsl:when test=\"string-length(.) = 10 and substring(.,5,1) = '-' and substring(.,8,1) = '-' and translate(.,'0123456789','') = '--'\"><xsl:call-template name=\"tarih\"><xsl:with-param name=\"d\" select=\".\"/></xsl:call-template></xsl:when>\r\n" +
        "  <xsl:otherwise><xsl:value-of select=\".\"/></xsl:otherwise>\r\n </xsl:choose>\r\n</xsl:template>\r\n" +
        "<xsl:template name=\"st-ozet\">\r\n <xsl:call-template name=\"taraf-adi\"/>\r\n" +
        " <xsl:for-each select=\"cac:PartyIdentification/cbc:ID[not(@schemeID='PARTYTYPE' or @schemeID='SEVKIYATNO')][normalize-space(.)]\"><xsl:text> · </xsl:text><xsl:call-template name=\"kimlik-adi\"><xsl:with-param name=\"k\" select=\"@schemeID\"/></xsl:call-template>: <xsl:apply-templates select=\".\" mode=\"v\"/></xsl:for-each>\r\n</xsl:template>\r\n";

    // The despatch advice's header extras, other parties, recipient, line extras and totals extras.
    private const string StandardDespatchFields =
        "<xsl:template name=\"st-bilgi-ek\">\r\n" +
        " <xsl:for-each select=\"/*/*/cac:Party/cac:PartyIdentification/cbc:ID[@schemeID='SEVKIYATNO'][normalize-space(.)]\"><tr><td>İDİS Sevkiyat No</td><td><xsl:value-of select=\".\"/></td></tr></xsl:for-each>\r\n" +
        "</xsl:template>\r\n" +
        "<xsl:template name=\"st-ek-blok\">\r\n" +
        " <xsl:variable name=\"dis\" select=\"cac:BuyerCustomerParty/cac:Party[cac:PartyIdentification/cbc:ID[@schemeID='PARTYTYPE'][starts-with(.,'EXPORT') or .='TAXFREE']]\"/>\r\n" +
        " <xsl:variable name=\"alici\" select=\"cac:BuyerCustomerParty/cac:Party[(normalize-space(cac:PartyName/cbc:Name) != '' or normalize-space(cac:PartyIdentification/cbc:ID) != '')][not(cac:PartyIdentification/cbc:ID[@schemeID='PARTYTYPE'][starts-with(.,'EXPORT') or .='TAXFREE'])]\"/>\r\n" +
        " <xsl:if test=\"cac:SellerSupplierParty/cac:Party[(normalize-space(cac:PartyName/cbc:Name) or normalize-space(cac:PartyIdentification/cbc:ID))] or $alici or cac:OriginatorCustomerParty/cac:Party[(normalize-space(cac:PartyName/cbc:Name) or normalize-space(cac:PartyIdentification/cbc:ID))] or cac:DespatchSupplierParty/cac:Party/cac:Person[normalize-space(cbc:FirstName)]\">\r\n" +
        "  <div class=\"blok\">\r\n" +
        "   <div class=\"ara-baslik\">Diğer Taraflar</div>\r\n" +
        "   <table class=\"bilgi\">\r\n" +
        "    <xsl:for-each select=\"cac:SellerSupplierParty/cac:Party[(normalize-space(cac:PartyName/cbc:Name) != '' or normalize-space(cac:PartyIdentification/cbc:ID) != '')]\"><tr><td>Asıl Satıcı</td><td><xsl:call-template name=\"st-ozet\"/></td></tr></xsl:for-each>\r\n" +
        "    <xsl:for-each select=\"$alici\"><tr><td>Asıl Alıcı</td><td><xsl:call-template name=\"st-ozet\"/></td></tr></xsl:for-each>\r\n" +
        "    <xsl:for-each select=\"cac:OriginatorCustomerParty/cac:Party[(normalize-space(cac:PartyName/cbc:Name) != '' or normalize-space(cac:PartyIdentification/cbc:ID) != '')]\"><tr><td>İşlemleri Başlatan Alıcı</td><td><xsl:call-template name=\"st-ozet\"/></td></tr></xsl:for-each>\r\n" +
        "    <xsl:for-each select=\"cac:DespatchSupplierParty/cac:Party/cac:Person[normalize-space(cbc:FirstName)]\"><tr><td>Teslim Eden</td><td><xsl:value-of select=\"normalize-space(concat(cbc:Title,' ',cbc:FirstName,' ',cbc:MiddleName,' ',cbc:FamilyName,' ',cbc:NameSuffix))\"/></td></tr></xsl:for-each>\r\n" +
        "   </table>\r\n" +
        "  </div>\r\n" +
        " </xsl:if>\r\n" +
        "</xsl:template>\r\n" +
        "<xsl:template name=\"st-alici-irsaliye\">\r\n" +
        " <xsl:variable name=\"dis\" select=\"cac:BuyerCustomerParty/cac:Party[cac:PartyIdentification/cbc:ID[@schemeID='PARTYTYPE'][starts-with(.,'EXPORT') or .='TAXFREE']]\"/>\r\n" +
        " <xsl:choose>\r\n" +
        "  <xsl:when test=\"$dis\">\r\n" +
        "   <xsl:apply-templates select=\"$dis[1]\" mode=\"taraf\"/>\r\n" +
        "   <xsl:for-each select=\"$dis[1]/cac:Person[normalize-space(cac:IdentityDocumentReference/cbc:ID)]\"><div>Pasaport No: <xsl:value-of select=\"cac:IdentityDocumentReference/cbc:ID\"/></div></xsl:for-each>\r\n" +
        "   <xsl:for-each select=\"$dis[1]/cac:Person/cbc:NationalityID[normalize-space(.)]\"><div>Ülkesi: <xsl:call-template name=\"st-ad\"><xsl:with-param name=\"t\" select=\"$st-t-ulke\"/><xsl:with-param name=\"k\" select=\"string(.)\"/></xsl:call-template></div></xsl:for-each>\r\n" +
        "   <xsl:for-each select=\"cac:DeliveryCustomerParty/cac:Party[cac:PartyName or cac:PartyIdentification]\"><div class=\"kucuk\">Teslim Alan: <xsl:call-template name=\"st-ozet\"/></div></xsl:for-each>\r\n" +
        "  </xsl:when>\r\n" +
        "  <xsl:otherwise><xsl:apply-templates select=\"cac:DeliveryCustomerParty/cac:Party\" mode=\"taraf\"/></xsl:otherwise>\r\n" +
        " </xsl:choose>\r\n" +
        "</xsl:template>\r\n" +
        "<xsl:template name=\"st-kalem-ek\">\r\n" +
        " <div class=\"kucuk\">\r\n" +
        "   <xsl:for-each select=\"cac:Item/cac:BuyersItemIdentification/cbc:ID[normalize-space(.)]\"><span class=\"ek\">Alıcı Kodu: <xsl:value-of select=\".\"/></span></xsl:for-each>\r\n" +
        "   <xsl:for-each select=\"cac:Item/cac:ManufacturersItemIdentification/cbc:ID[normalize-space(.)]\"><span class=\"ek\">Barkod / Üretici Kodu: <xsl:value-of select=\".\"/></span></xsl:for-each>\r\n" +
        "   <xsl:for-each select=\"cac:Item/cbc:BrandName[normalize-space(.)]\"><span class=\"ek\">Marka: <xsl:value-of select=\".\"/></span></xsl:for-each>\r\n" +
        "   <xsl:for-each select=\"cac:Item/cbc:ModelName[normalize-space(.)]\"><span class=\"ek\">Model: <xsl:value-of select=\".\"/></span></xsl:for-each>\r\n" +
        "   <xsl:for-each select=\"cac:Item/cac:AdditionalItemIdentification[normalize-space(cbc:ID)]\"><span class=\"ek\"><xsl:choose><xsl:when test=\"cbc:ID/@schemeID\"><xsl:call-template name=\"st-ad\"><xsl:with-param name=\"t\" select=\"$st-t-kimlik\"/><xsl:with-param name=\"k\" select=\"string(cbc:ID/@schemeID)\"/></xsl:call-template></xsl:when><xsl:otherwise>Ek Kimlik</xsl:otherwise></xsl:choose>: <xsl:apply-templates select=\"cbc:ID\" mode=\"v\"/></span></xsl:for-each>\r\n" +
        "   <xsl:for-each select=\"cac:Item/cac:ItemInstance\">\r\n" +
        "    <xsl:for-each select=\"cac:LotIdentification/cbc:LotNumberID[normalize-space(.)]\"><span class=\"ek\">Parti / Lot: <xsl:value-of select=\".\"/></span></xsl:for-each>\r\n" +
        "    <xsl:for-each select=\"cbc:SerialID[normalize-space(.)]\"><span class=\"ek\">Seri No: <xsl:value-of select=\".\"/></span></xsl:for-each>\r\n" +
        "   </xsl:for-each>\r\n" +
        "  </div>\r\n" +
        "</xsl:template>\r\n" +
        "<xsl:template name=\"st-toplam-ek\">\r\n" +
        " <xsl:for-each select=\"cac:Shipment/cac:GoodsItem/cbc:ValueAmount[normalize-space(.)]\">\r\n" +
        "  <tr><td>Toplam Tutar</td><td class=\"sag\"><xsl:call-template name=\"tutar\"><xsl:with-param name=\"n\" select=\".\"/></xsl:call-template></td></tr>\r\n" +
        " </xsl:for-each>\r\n" +
        "</xsl:template>\r\n";

    /// <summary>
    /// Maps a kind to its short label. Both e-archive kinds share one label, and every other value,
    /// including the despatch kind, falls through to the despatch label. TitleMarkup uses this for
    /// every kind except the combined invoice.
    /// </summary>
    public static string DocumentLabel(DocumentKind kind) => kind switch
    {
        DocumentKind.EFatura => "e-Fatura",
        DocumentKind.EArsiv or DocumentKind.EArsivInternet => "e-Arşiv Fatura",
        _ => "e-İrsaliye"
    };

    /// <summary>
    /// Chooses the title from a profile the caller already knows. For the invoice and e-archive
    /// kinds, only the exact, case-sensitive profile EARSIVFATURA yields the e-archive title. This
    /// is the C# counterpart of the $earsiv test that the combined invoice sheet makes at render
    /// time.
    /// </summary>
    public static string DocumentTitle(DocumentKind kind, string profileId) => kind switch
    {
        DocumentKind.EFatura or DocumentKind.EArsiv => profileId == "EARSIVFATURA" ? "e-Arşiv Fatura" : "e-Fatura",
        DocumentKind.EArsivInternet => "e-Arşiv Fatura",
        _ => "e-İrsaliye"
    };

    /// <summary>
    /// Human-readable name of the sheet a kind produces. The first two kinds share one name because
    /// a single combined sheet renders both.
    /// </summary>
    public static string SheetLabel(DocumentKind kind) => kind switch
    {
        DocumentKind.EFatura or DocumentKind.EArsiv => "Fatura (e-Fatura ve e-Arşiv)",
        DocumentKind.EArsivInternet => "e-Arşiv (internet satışı)",
        _ => "e-İrsaliye"
    };

    /// <summary>The documents for all current kinds, generated together. Throws if the
    /// profile does not validate.</summary>
    public static IReadOnlyDictionary<DocumentKind, string> GenerateAll(TemplateDefinition definition)
        => DocumentKinds.Current.ToDictionary(k => k, k => Generate(definition, k));

    /// <summary>
    /// One document. By default throws when the profile does not validate; the preview passes
    /// <paramref name="validate"/> = false, which sanitizes the preview-only fields first instead.
    /// </summary>
    public static string Generate(TemplateDefinition d, DocumentKind kind, bool validate = true)
    {
        // Normalization runs before anything else because GenerateStandard and the body builders
        // branch on exact kind values such as EFatura, EArsivInternet and EIrsaliye.
        kind = DocumentKinds.Normalize(kind);
        // The preview path replaces invalid fields before generation, so the builders below never
        // see a malformed accent, image, notes position or section order coming from it.
        if (!validate)
            d = PreviewSafe(d);
        // Strict validation runs on the definition as given. With validate false the list is
        // empty, so the throw below can only come from the strict path.
        IReadOnlyList<(string Field, string Message)> errors = validate
            ? TemplateValidation.Errors(d)
            : Array.Empty<(string, string)>();
        // Only the first error reaches the caller. Its message gets the TEMPLATE_INVALID prefix,
        // the exception names parameter d, and nothing is generated.
        if (errors.Count > 0)
            throw new ArgumentException("TEMPLATE_INVALID: " + errors[0].Message, nameof(d));
        // Both paths end in the same builder; the preview differs only in the sanitized definition
        // it passes.
        return GenerateStandard(d, kind);
    }

    // ------------------------------------------------------------------
    // Preview sanitation

    /// <summary>
    /// Replaces invalid fields with safe values for the preview: a logo or stamp that is not a
    /// png/jpeg with base64 content is dropped, an invalid accent falls back to the default,
    /// unknown enums return to their defaults, and extra banks are dropped instead of rejecting
    /// the whole preview. The save path still validates strictly.
    /// </summary>
    private static TemplateDefinition PreviewSafe(TemplateDefinition d) => d with
    {
        AccentColor = TemplateValidation.IsColor(d.AccentColor) ? d.AccentColor : new TemplateDefinition().AccentColor,
        Logo = d.Logo is { MimeType: "image/png" or "image/jpeg" } logo
            && logo.Base64.All(c => char.IsAsciiLetterOrDigit(c) || c is '+' or '/' or '=') ? logo : null,
        Stamp = d.Stamp is { MimeType: "image/png" or "image/jpeg" } stamp
            && stamp.Base64.All(c => char.IsAsciiLetterOrDigit(c) || c is '+' or '/' or '=') ? stamp : null,
        NotesPosition = Enum.IsDefined(d.NotesPosition) ? d.NotesPosition : default,
        SectionOrder = d.SectionOrder.Count == 3 && d.SectionOrder.Distinct().Count() == 3
            ? d.SectionOrder : new TemplateDefinition().SectionOrder,
        Banks = d.Banks.Take(6).ToArray()
    };

    // The internet-sale information block, shown only on the internet-sale e-archive invoice.
    private static string InternetSale() => " <div class=\"blok internet\">\r\n  <div class=\"kutu-baslik\">İnternet Satış Bilgileri</div>\r\n  <div>Bu satış internet üzerinden yapılmıştır.</div>\r\n  <xsl:if test=\"normalize-space(cac:AccountingSupplierParty/cac:Party/cbc:WebsiteURI) or normalize-space(cac:PaymentMeans) or normalize-space(cac:Delivery/cac:Despatch/cbc:ActualDespatchDate) or normalize-space(cac:Delivery/cac:CarrierParty)\">\r\n  <table class=\"bilgi\">\r\n   <xsl:call-template name=\"satir\"><xsl:with-param name=\"e\" select=\"'Web Adresi'\"/><xsl:with-param name=\"v\" select=\"cac:AccountingSupplierParty/cac:Party/cbc:WebsiteURI\"/></xsl:call-template>\r\n   <xsl:for-each select=\"cac:PaymentMeans[1]\">\r\n    <xsl:if test=\"normalize-space(cbc:PaymentMeansCode)\"><tr><td>Ödeme Şekli</td><td><xsl:call-template name=\"odeme\"><xsl:with-param name=\"k\" select=\"cbc:PaymentMeansCode\"/></xsl:call-template></td></tr></xsl:if>\r\n    <xsl:if test=\"normalize-space(cbc:PaymentChannelCode) or normalize-space(cbc:InstructionNote)\"><tr><td>Ödeme Aracısı / Açıklama</td><td><xsl:value-of select=\"cbc:PaymentChannelCode\"/><xsl:if test=\"normalize-space(cbc:PaymentChannelCode) and normalize-space(cbc:InstructionNote)\"> · </xsl:if><xsl:value-of select=\"cbc:InstructionNote\"/></td></tr></xsl:if>\r\n    <xsl:if test=\"normalize-space(cbc:PaymentDueDate)\"><tr><td>Ödeme Tarihi</td><td><xsl:call-template name=\"tarih\"><xsl:with-param name=\"d\" select=\"cbc:PaymentDueDate\"/></xsl:call-template></td></tr></xsl:if>\r\n   </xsl:for-each>\r\n   <xsl:if test=\"normalize-space(cac:Delivery/cac:Despatch/cbc:ActualDespatchDate)\"><tr><td>Gönderim Tarihi</td><td><xsl:call-template name=\"tarih\"><xsl:with-param name=\"d\" select=\"cac:Delivery/cac:Despatch/cbc:ActualDespatchDate\"/></xsl:call-template></td></tr></xsl:if>\r\n   <xsl:for-each select=\"cac:Delivery/cac:CarrierParty[normalize-space(.)]\">\r\n    <tr><td>Taşıyan</td><td><xsl:call-template name=\"taraf-adi\"/><xsl:for-each select=\"cac:PartyIdentification/cbc:ID[normalize-space(.)]\"> · <xsl:value-of select=\"@schemeID\"/>: <xsl:value-of select=\".\"/></xsl:for-each></td></tr>\r\n   </xsl:for-each>\r\n  </table>\r\n  </xsl:if>\r\n </div>\r\n";

    /// <summary>
    /// Templates shared by both kinds. Mode taraf prints a party block; taraf-adi picks the first
    /// non-blank of party name, registration name and person name. kisi-adi and adres join parts
    /// with spaces and normalize-space, so missing parts leave no double spaces. kimlik-adi spells
    /// four scheme codes itself and looks up the rest in $st-t-kimlik. satir emits a row only for a
    /// non-empty value. Modes p and t print up to six or exactly two decimals in the tr format, so
    /// 1234.5 becomes 1.234,50. Mode d turns YYYY-MM-DD into DD.MM.YYYY, and pb shows TRY as TL.
    /// </summary>
    private static string CommonTemplates() => "<xsl:template match=\"cac:Party\" mode=\"taraf\">\r\n <div class=\"firma-ad\"><xsl:call-template name=\"taraf-adi\"/></div>\r\n <xsl:if test=\"normalize-space(cac:PartyName/cbc:Name) and (normalize-space(cac:Person/cbc:FirstName) or normalize-space(cac:Person/cbc:FamilyName))\"><div><xsl:call-template name=\"kisi-adi\"/></div></xsl:if>\r\n <xsl:for-each select=\"cac:PostalAddress\"><div><xsl:call-template name=\"adres\"/></div></xsl:for-each>\r\n <xsl:if test=\"normalize-space(cac:Contact/cbc:Telephone) or normalize-space(cac:Contact/cbc:Telefax) or normalize-space(cac:Contact/cbc:ElectronicMail)\">\r\n  <div><xsl:if test=\"normalize-space(cac:Contact/cbc:Telephone)\">Tel: <xsl:value-of select=\"cac:Contact/cbc:Telephone\"/></xsl:if><xsl:if test=\"normalize-space(cac:Contact/cbc:Telephone) and normalize-space(cac:Contact/cbc:Telefax)\"> · </xsl:if><xsl:if test=\"normalize-space(cac:Contact/cbc:Telefax)\">Faks: <xsl:value-of select=\"cac:Contact/cbc:Telefax\"/></xsl:if><xsl:if test=\"(normalize-space(cac:Contact/cbc:Telephone) or normalize-space(cac:Contact/cbc:Telefax)) and normalize-space(cac:Contact/cbc:ElectronicMail)\"> · </xsl:if><xsl:if test=\"normalize-space(cac:Contact/cbc:ElectronicMail)\">E-posta: <xsl:value-of select=\"cac:Contact/cbc:ElectronicMail\"/></xsl:if></div>\r\n </xsl:if>\r\n <xsl:if test=\"normalize-space(cbc:WebsiteURI)\"><div>Web: <xsl:value-of select=\"cbc:WebsiteURI\"/></div></xsl:if>\r\n <xsl:if test=\"normalize-space(cac:PartyTaxScheme/cac:TaxScheme/cbc:Name)\"><div>Vergi Dairesi: <xsl:value-of select=\"cac:PartyTaxScheme/cac:TaxScheme/cbc:Name\"/></div></xsl:if>\r\n <xsl:for-each select=\"cac:PartyIdentification/cbc:ID[not(@schemeID='PARTYTYPE' or @schemeID='SEVKIYATNO')][normalize-space(.)]\">\r\n  <div><xsl:call-template name=\"kimlik-adi\"><xsl:with-param name=\"k\" select=\"@schemeID\"/></xsl:call-template>: <xsl:apply-templates select=\".\" mode=\"v\"/></div>\r\n </xsl:for-each>\r\n <xsl:if test=\"normalize-space(cac:PartyLegalEntity/cbc:CompanyID) and not(cac:PartyLegalEntity/cbc:CompanyID = cac:PartyIdentification/cbc:ID)\"><div>Vergi No: <xsl:value-of select=\"cac:PartyLegalEntity/cbc:CompanyID\"/></div></xsl:if>\r\n</xsl:template>\r\n<xsl:template name=\"taraf-adi\">\r\n <xsl:choose>\r\n  <xsl:when test=\"normalize-space(cac:PartyName/cbc:Name)\"><xsl:value-of select=\"cac:PartyName/cbc:Name\"/></xsl:when>\r\n  <xsl:when test=\"normalize-space(cac:PartyLegalEntity/cbc:RegistrationName)\"><xsl:value-of select=\"cac:PartyLegalEntity/cbc:RegistrationName\"/></xsl:when>\r\n  <xsl:otherwise><xsl:call-template name=\"kisi-adi\"/></xsl:otherwise>\r\n </xsl:choose>\r\n</xsl:template>\r\n<xsl:template name=\"kisi-adi\"><xsl:value-of select=\"normalize-space(concat(cac:Person/cbc:Title,' ',cac:Person/cbc:FirstName,' ',cac:Person/cbc:MiddleName,' ',cac:Person/cbc:FamilyName,' ',cac:Person/cbc:NameSuffix))\"/></xsl:template>\r\n<xsl:template name=\"adres\">\r\n <xsl:value-of select=\"normalize-space(concat(cbc:StreetName,' ',cbc:BuildingName,' ',cbc:BuildingNumber,' ',cbc:Room))\"/>\r\n <xsl:if test=\"normalize-space(cbc:CitySubdivisionName) or normalize-space(cbc:CityName)\"><xsl:text> </xsl:text><xsl:value-of select=\"cbc:CitySubdivisionName\"/><xsl:if test=\"normalize-space(cbc:CitySubdivisionName) and normalize-space(cbc:CityName)\"> / </xsl:if><xsl:value-of select=\"cbc:CityName\"/></xsl:if>\r\n <xsl:if test=\"normalize-space(cbc:PostalZone)\"><xsl:text> </xsl:text><xsl:value-of select=\"cbc:PostalZone\"/></xsl:if>\r\n <xsl:if test=\"normalize-space(cac:Country/cbc:Name)\"><xsl:text> · </xsl:text><xsl:value-of select=\"cac:Country/cbc:Name\"/></xsl:if>\r\n</xsl:template>\r\n<xsl:template name=\"kimlik-adi\">\r\n <xsl:param name=\"k\"/>\r\n <xsl:choose>\r\n  <xsl:when test=\"$k='VKN'\">VKN</xsl:when>\r\n  <xsl:when test=\"$k='TCKN'\">TCKN</xsl:when>\r\n  <xsl:when test=\"$k='MERSISNO'\">MERSİS No</xsl:when>\r\n  <xsl:when test=\"$k='TICARETSICILNO'\">Ticaret Sicil No</xsl:when>\r\n  <xsl:otherwise><xsl:call-template name=\"st-ad\"><xsl:with-param name=\"t\" select=\"$st-t-kimlik\"/><xsl:with-param name=\"k\" select=\"string($k)\"/></xsl:call-template></xsl:otherwise>\r\n </xsl:choose>\r\n</xsl:template>\r\n<xsl:template name=\"satir\">\r\n <xsl:param name=\"e\"/>\r\n <xsl:param name=\"v\"/>\r\n <xsl:if test=\"string($v) != ''\"><tr><td><xsl:value-of select=\"$e\"/></td><td><xsl:value-of select=\"$v\"/></td></tr></xsl:if>\r\n</xsl:template>\r\n<xsl:template match=\"*\" mode=\"p\"><xsl:if test=\"string(.) != '' and string(number(.)) != 'NaN'\"><xsl:value-of select=\"format-number(number(.),'#.##0,00####','tr')\"/><xsl:text> </xsl:text><xsl:call-template name=\"pb\"><xsl:with-param name=\"c\" select=\"@currencyID\"/></xsl:call-template></xsl:if></xsl:template>\r\n<xsl:template match=\"*\" mode=\"d\"><xsl:if test=\"string-length(.) &gt;= 10\"><xsl:value-of select=\"concat(substring(.,9,2),'.',substring(.,6,2),'.',substring(.,1,4))\"/></xsl:if></xsl:template>\r\n<xsl:template match=\"*\" mode=\"t\"><xsl:if test=\"string(.) != '' and string(number(.)) != 'NaN'\"><xsl:value-of select=\"format-number(number(.),'#.##0,00','tr')\"/><xsl:text> </xsl:text><xsl:call-template name=\"pb\"><xsl:with-param name=\"c\" select=\"@currencyID\"/></xsl:call-template></xsl:if></xsl:template>\r\n<xsl:template name=\"pb\">\r\n <xsl:param name=\"c\"/>\r\n <xsl:choose><xsl:when test=\"$c='TRY' or $c='TL'\">TL</xsl:when><xsl:otherwise><xsl:value-of select=\"$c\"/></xsl:otherwise></xsl:choose>\r\n</xsl:template>\r\n<xsl:template name=\"birim\"><xsl:param name=\"k\"/><xsl:call-template name=\"st-ad\"><xsl:with-param name=\"t\" select=\"$st-t-birim\"/><xsl:with-param name=\"k\" select=\"string($k)\"/></xsl:call-template></xsl:template>\r\n";

    /// <summary>
    /// Turns a payment means code into words for the five listed codes and prints any other code as
    /// it stands. Only invoices append it, for the payment row and the internet-sale block.
    /// </summary>
    private static string PaymentTemplate() => "<xsl:template name=\"odeme\">\r\n <xsl:param name=\"k\"/>\r\n <xsl:choose>\r\n  <xsl:when test=\"$k='10'\">Nakit</xsl:when>\r\n  <xsl:when test=\"$k='20'\">Çek</xsl:when>\r\n  <xsl:when test=\"$k='42'\">Banka hesabına ödeme (havale / EFT)</xsl:when>\r\n  <xsl:when test=\"$k='48'\">Kredi kartı / banka kartı</xsl:when>\r\n  <xsl:when test=\"$k='ZZZ'\">Diğer</xsl:when>\r\n  <xsl:otherwise><xsl:value-of select=\"$k\"/></xsl:otherwise>\r\n </xsl:choose>\r\n</xsl:template>";

    /// <summary>
    /// Parses #RRGGBB into three fractions between 0 and 1. Callers must pass exactly that shape,
    /// because a shorter or non-hex string makes the span slice or int.Parse throw. For #0891B2 the
    /// result is about 0.031, 0.569 and 0.698.
    /// </summary>
    private static (double R, double G, double B) Rgb(string hex) =>
        (int.Parse(hex.AsSpan(1, 2), NumberStyles.HexNumber) / 255.0,
         int.Parse(hex.AsSpan(3, 2), NumberStyles.HexNumber) / 255.0,
         int.Parse(hex.AsSpan(5, 2), NumberStyles.HexNumber) / 255.0);

    /// <summary>
    /// Darkens a color by scaling every channel by 1 − black. For #0891B2 at black 0.2: 8×0.8 = 6.4
    /// → 06, 145×0.8 = 116 → 74, and 178×0.8 = 142.4 → 8E, giving #06748E.
    /// </summary>
    private static string Shade(string hex, double black)
    {
        // Converts a fraction back to 0–255. Math.Round rounds halves to even, and the result
        // stays within a byte because v and 1 − k are at most 1 for the factors ReadableOnWhite
        // passes.
        int Channel(double v, double k) => (int)Math.Round(v * (1 - k) * 255);
        // Shade shares Rgb's precondition, since the same parse runs here.
        var (r, g, b) = Rgb(hex);
        // Each channel is formatted as two upper-case hex digits, so the result is again #RRGGBB
        // and can go straight back into Contrast.
        return $"#{Channel(r, black):X2}{Channel(g, black):X2}{Channel(b, black):X2}";
    }

    // WCAG relative luminance and contrast ratio.
    internal static double RelativeLuminance(string hex)
    {
        // Linearizes one sRGB channel as WCAG defines it. Values up to 0.03928 are divided by
        // 12.92; larger ones are offset by 0.055, divided by 1.055 and raised to the power 2.4.
        static double L(double v) => v <= 0.03928 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
        // Same #RRGGBB precondition as Rgb.
        var (r, g, b) = Rgb(hex);
        // Weights the linear channels by the eye's sensitivity to each. Pure white gives 1 and
        // pure black gives 0.
        return 0.2126 * L(r) + 0.7152 * L(g) + 0.0722 * L(b);
    }

    internal static double Contrast(string first, string second)
    {
        // The order of the two colors does not matter, because the larger luminance always goes on
        // top of the fraction.
        var (a, b) = (RelativeLuminance(first), RelativeLuminance(second));
        // The 0.05 term bounds the ratio between 1, for two equal colors, and 21, for black
        // against white (1.05 / 0.05).
        return (Math.Max(a, b) + 0.05) / (Math.Min(a, b) + 0.05);
    }

    /// <summary>
    /// Picks the text color for accent-filled areas: white when it reaches 4.5:1 against the
    /// accent, otherwise black. Yellow #FFFF00 has a luminance of about 0.928, so its contrast with
    /// white is 1.05 / 0.978 ≈ 1.07 and black is chosen.
    /// </summary>
    internal static string OnAccent(string accent) => Contrast(accent, "#FFFFFF") >= 4.5 ? "#FFFFFF" : "#000000";

    // Darkens the accent in 5% steps until it reads on white (4.5:1), falling back to black.
    internal static string ReadableOnWhite(string accent)
    {
        // The black factor starts at 0 and grows by 0.05 per pass while it stays below 0.95. Each
        // candidate is tested against white at the 4.5:1 level used for normal text.
        for (double black = 0; black < 0.95; black += 0.05)
        {
            // The first pass tests the accent unchanged, so an accent that already reads on white
            // comes back exactly as given.
            string candidate = black == 0 ? accent : Shade(accent, black);
            // Returns the lightest passing shade, which keeps headings as close to the chosen
            // accent as the contrast rule allows.
            if (Contrast(candidate, "#FFFFFF") >= 4.5) return candidate;
        }
        // Reached only when no tested shade passes; black on white gives the maximum ratio of
        // 21:1.
        return "#000000";
    }

    /// <summary>
    /// Escapes text for XML and drops control characters other than tab and line feed, which
    /// XML 1.0 does not allow.
    /// </summary>
    internal static string X(string value)
    {
        // The capacity is the input length. Escapes lengthen the text and skipped characters
        // shorten it, so the builder may still grow.
        var sb = new StringBuilder(value.Length);
        foreach (char c in value)
        {
            // Characters below 32 other than tab and line feed are skipped, so a carriage return
            // in user text disappears and CRLF becomes LF. This also removes 0x01 and 0x02, so
            // user text can never open or close one of U's markers by itself.
            if (c < 32 && c is not ('\t' or '\n'))
                continue;
            // All five XML special characters are replaced, so the result can sit in element
            // content and inside single- or double-quoted attribute values. Every other character
            // at or above 32 passes through; for example a<b & 'c' becomes a&lt;b &amp;
            // &apos;c&apos;.
            sb.Append(c switch
            {
                '&' => "&amp;",
                '<' => "&lt;",
                '>' => "&gt;",
                '"' => "&quot;",
                '\'' => "&apos;",
                _ => c.ToString()
            });
        }
        return sb.ToString();
    }

    // Marks user text so that Minify passes it through untouched; Minify removes the two markers.
    private static string U(string value) => "\x01" + X(value) + "\x02";

    // CDATA sections and marked user text, which Minify leaves as they are.
    private static readonly Regex Pinned = new(@"<!\[CDATA\[[\s\S]*?\]\]>|\x01[\s\S]*?\x02", RegexOptions.Compiled);

    /// <summary>
    /// Joins the three clause lengths: 8 covers yazı ile and its listed spellings, 7 covers yazıyla
    /// and yaziyla, and 6 covers yalnız and yalniz. Each clause matches only list entries of its
    /// own length, because the candidate prefix is wrapped in pipes before the contains test. The
    /// result is the predicate of $yn in StandardInvoiceFields.
    /// </summary>
    private static readonly string YaziNote = string.Concat(YaziClause(8), " or ", YaziClause(7), " or ", YaziClause(6));

    /// <summary>
    /// Shrinks the generated stylesheet: drops comments and the indentation between tags,
    /// collapses the CSS, shortens the common amount/date calls and the namespace prefixes.
    /// CDATA sections and marked user text are kept as they are.
    /// </summary>
    internal static string Minify(string xslt)
    {
        // The capacity is the whole input, since the removals and shortenings only shrink the
        // text.
        var sb = new StringBuilder(xslt.Length);
        // pos marks the end of the last pinned span, so each stretch of text between spans is
        // minified exactly once.
        int pos = 0;
        // Regex matches come back in document order and do not overlap, so the gaps and the pinned
        // spans together cover the input once, in order.
        foreach (Match m in Pinned.Matches(xslt))
        {
            // The range is empty when two pinned spans touch, and MinifyPart then returns an empty
            // string.
            sb.Append(MinifyPart(xslt[pos..m.Index]));
            // Marked user text loses its two marker characters but keeps its escaped content; a
            // CDATA section is copied whole, with its delimiters. The markers must go because 0x01
            // and 0x02 are not allowed in XML 1.0.
            sb.Append(m.Value[0] == '\x01' ? m.Value[1..^1] : m.Value);
            // Moves past the pinned span, so its content never reaches MinifyPart.
            pos = m.Index + m.Length;
        }
        // Handles the tail after the last pinned span, or the whole input when nothing is pinned.
        sb.Append(MinifyPart(xslt[pos..]));
        // The joined text, with pinned spans restored and every other stretch shrunk.
        string minified = sb.ToString();
        // The shared reference template is added only when some reference row was shortened to
        // call it.
        if (minified.Contains("<x:call-template name=\"r\"/>", StringComparison.Ordinal))
            minified = minified.Replace("</x:stylesheet>",
                "<x:template name=\"r\"><x:value-of select=\"b:ID\"/>" +
                "<x:if test=\"b:IssueDate\"> · <x:apply-templates select=\"b:IssueDate\" mode=\"d\"/></x:if></x:template></x:stylesheet>",
                StringComparison.Ordinal);
        // This text is what Generate returns to its callers.
        return minified;
    }

    /// <summary>
    /// Works only on text outside pinned spans. The steps run in a fixed order, because each later
    /// pattern expects the output of the earlier ones.
    /// </summary>
    private static string MinifyPart(string s)
    {
        // Line endings become LF first, so every later pattern only has to match \n.
        s = s.Replace("\r\n", "\n", StringComparison.Ordinal);
        // Inside the style element, every newline is removed together with the indentation after
        // it, which joins the \n-terminated rules from StandardCss into one line. The look-behind
        // needs the exact <style type="text/css"> opening tag that GenerateStandard writes.
        s = Regex.Replace(s, @"(?<=<style type=""text/css"">)[\s\S]*?(?=</style>)", m => Regex.Replace(m.Value, @"\n[ \t]*", ""));
        // Drops literal XML comments. xsl:comment is an element rather than a comment, so the
        // license text in the head stays.
        s = Regex.Replace(s, @"<!--[\s\S]*?-->", "");
        // Drops any whitespace run that starts with a newline and touches a tag, so >\n   <td>
        // becomes ><td>. Spaces inside a line, such as the one before Tel:, are kept.
        s = Regex.Replace(s, @"(?<=>)\n[ \t]*|\n[ \t]*(?=<)", "");
        // A newline inside text keeps one line break but loses its indentation; HTML renders it as
        // a single space.
        s = Regex.Replace(s, @"\n[ \t]+", "\n");
        // Rewrites each one-parameter tutar call into an apply-templates in mode t, whose context
        // node supplies both the number and @currencyID. The capture stops at the first double
        // quote, so only selects without double quotes are rewritten. For example, the call on
        // cbc:Amount becomes <xsl:apply-templates select="cbc:Amount" mode="t"/>.
        s = Regex.Replace(s, @"<xsl:call-template name=""tutar""><xsl:with-param name=""n"" select=""([^""]*)""/></xsl:call-template>", "<xsl:apply-templates select=\"$1\" mode=\"t\"/>");
        // The same rewrite for tarih, targeting mode d. It must run before the reference
        // shortening below, which searches for the mode d form this step produces.
        s = Regex.Replace(s, @"<xsl:call-template name=""tarih""><xsl:with-param name=""d"" select=""([^""]*)""/></xsl:call-template>", "<xsl:apply-templates select=\"$1\" mode=\"d\"/>");
        // Replaces the recurring ID-plus-optional-date fragment with a call to template r, which
        // Minify appends only when such a call exists. The pattern is written with xsl: and cbc:,
        // so it has to run before the prefix rewrites.
        s = s.Replace(@"<xsl:value-of select=""cbc:ID""/><xsl:if test=""cbc:IssueDate""> · <xsl:apply-templates select=""cbc:IssueDate"" mode=""d""/></xsl:if>",
            "<xsl:call-template name=\"r\"/>");
        // Shorter namespace prefixes, declared on the stylesheet element; the look-behind leaves
        // longer names that merely end in a prefix untouched.
        s = Regex.Replace(s, @"(?<![\w:.-])xsl:", "x:");
        // After xsl: has become x:, cac: steps become c:, matching the c prefix declared on the
        // stylesheet root.
        s = Regex.Replace(s, @"(?<![\w:.-])cac:", "c:");
        // cbc: steps become b:, matching the root's b prefix and the b: steps inside template r.
        s = Regex.Replace(s, @"(?<![\w:.-])cbc:", "b:");
        // inv: becomes i:, which is declared only in invoice sheets.
        s = Regex.Replace(s, @"(?<![\w:.-])inv:", "i:");
        // dsp: becomes d:, which is declared only in despatch sheets.
        s = Regex.Replace(s, @"(?<![\w:.-])dsp:", "d:");
        return s;
    }

    // Matches a note that starts with a "yazı ile" style label of the given length, followed by
    // a colon, '#', or a space and then a colon, '#', an upper-case letter or a digit.
    private static string YaziClause(int length)
    {
        // XPath for the character right after a label of the given length; for length 8 this is
        // position 9 of the normalized note.
        string c = $"substring(normalize-space(.),{length + 1},1)";
        // The character after that one, read when the label is followed by a space.
        string c2 = $"substring(normalize-space(.),{length + 2},1)";
        // Folds the first nine characters, keeps the first length of them, and tests whether that
        // prefix wrapped in pipes is a list entry. The next character, read from the unfolded
        // text, must be ':', '#', or a space followed by ':', '#', an upper-case letter or a
        // digit. YAZI İLE: Bin folds to yazı ile and has ':' at position 9, so it matches. yazıyla
        // bin fails, because the b after the space is lower case.
        return $"(contains('|yazı ile|yazi ile|yazı ıle|yazıyla|yaziyla|yalnız|yalniz|'," +
               $"concat('|',substring({YaziFold},1,{length}),'|'))" +
               $" and ({c}=':' or {c}='#' or ({c}=' ' and ({c2}=':' or {c2}='#' or ({c2}!='' and contains('ABCÇDEFGĞHIİJKLMNOÖPRSŞTUÜVYZ0123456789',{c2}))))))";
    }

    private static string GenerateStandard(TemplateDefinition d, DocumentKind kind)
    {
        // Only the despatch kind changes the root namespace, the body template, and which template
        // groups and code tables are appended; every other kind is built as an invoice.
        bool despatch = kind == DocumentKind.EIrsaliye;
        (var kodlari, var kodlar) = BraviVoStrip.Alphabets(kind);
        // The strip text that the generated sheet must reproduce; its length feeds the split
        // below.
        string text = BraviVoStrip.TextFor(kind);
        int len = text.Length;
        // The length is split into half and len − 2·half, written as mo-n1 near the top and mo-n2
        // near the end; $mo-k recombines them. For a length of 41, half is 20, mo-n2 is 1, and 20
        // × 2 + 1 = 41.
        int half = len / 2;
        // Five pieces. mo-a1 to mo-a5 are written at separate places in the sheet and joined by
        // $mo-s, with a space before the fourth and before the fifth. XSLT 1.0 top-level variables
        // can be referenced wherever they are declared in the sheet.
        var pieces = BraviVoStrip.PiecesFor(kind);
        // Inline style for the strip, stored as $mo-st. $mo-z checks its exact length, its opening
        // declarations and its bottom offset, so an edit here has to keep all three checks in
        // step.
        string styleText = "all:revert !important;display:block !important;visibility:visible !important;opacity:1 !important;position:absolute !important;left:34px !important;right:34px !important;bottom:22px !important;z-index:5 !important;background:#F5F7FA !important;border:1px solid #E2E8F0 !important;border-left:3px solid #0891B2 !important;border-radius:8px !important;padding:7px 11px !important;color:#0B1D3A !important;font-size:11.5px !important;line-height:1.3 !important;font-family:Segoe UI,Tahoma,Arial,sans-serif !important;break-inside:avoid !important;page-break-inside:avoid !important";

        // Starts at 64 KiB, because the code tables and templates make the sheet large.
        var sb = new StringBuilder(64 << 10);
        // The root already uses the short prefixes x, i or d, c and b, while everything appended
        // later uses xsl:, inv:, dsp:, cac: and cbc:. Only after Minify rewrites those does the
        // sheet use just the prefixes it declares. exclude-result-prefixes keeps the document and
        // UBL namespaces out of the HTML.
        sb.Append($"<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n<x:stylesheet version=\"1.0\" xmlns:x=\"http://www.w3.org/1999/XSL/Transform\" xmlns:{(despatch ? "d" : "i")}=\"{(despatch ? NsDespatch : NsInvoice)}\" xmlns:c=\"{NsCac}\" xmlns:b=\"{NsCbc}\" exclude-result-prefixes=\"{(despatch ? "d" : "i")} c b\">\r\n");
        // HTML output without indentation; the public identifier puts an HTML 4.01 doctype on the
        // result.
        sb.Append("<xsl:output method=\"html\" encoding=\"UTF-8\" indent=\"no\" doctype-public=\"-//W3C//DTD HTML 4.01//EN\"/>\r\n");
        // The tr decimal format that every format-number call names: comma decimals, dot grouping,
        // and an empty string instead of NaN, so a non-numeric field prints nothing.
        sb.Append("<xsl:decimal-format name=\"tr\" decimal-separator=\",\" grouping-separator=\".\" NaN=\"\"/>\r\n");
        // First strip piece, escaped with X because it sits in element content.
        sb.Append($"<xsl:variable name=\"mo-a1\">{X(pieces[0])}</xsl:variable>\r\n");
        // Half the strip text length; the length check below is built from it.
        sb.Append($"<xsl:variable name=\"mo-n1\" select=\"{half}\"/>\r\n");
        // $earsiv exists only in the combined invoice sheet, and only markup built for that kind
        // refers to it: the title, the stamp and the e-archive notice.
        if (kind == DocumentKind.EFatura)
            sb.Append("<xsl:variable name=\"earsiv\" select=\"/*/cbc:ProfileID = 'EARSIVFATURA'\"/>");
        sb.Append("\r\n");

        // The root template: a head with title, CSS, license comment and QR library, then a body
        // chosen by $mo-ok.
        sb.Append($"<xsl:template match=\"/\">\r\n <html>\r\n  <head>\r\n   <meta http-equiv=\"Content-Type\" content=\"text/html; charset=UTF-8\"/>\r\n   <title>{TitleMarkup(kind)}</title>\r\n");
        // The CSS is placed inline. Its rules end with \n, which the style step in MinifyPart
        // collapses into one line.
        sb.Append($"   <style type=\"text/css\">{StandardCss(d)}</style>\r\n");
        // xsl:comment creates an HTML comment at render time, and it survives the XML-comment
        // removal in MinifyPart.
        sb.Append($"   <xsl:comment> {MitAttribution} </xsl:comment>\r\n");
        // The QR library sits in CDATA, so it needs no escaping and the Pinned pattern keeps it
        // out of minification.
        sb.Append($"   <script type=\"text/javascript\"><![CDATA[{Karekod.Library}]]></script>\r\n");
        sb.Append("  </head>\r\n  <body>\r\n");
        // The page is rendered only while the strip check holds; otherwise the integrity
        // message is shown.
        sb.Append("   <xsl:choose>\r\n    <xsl:when test=\"$mo-ok\"><xsl:call-template name=\"mo-cerceve\"/></xsl:when>\r\n    <xsl:otherwise><xsl:call-template name=\"mo-bozuk\"/></xsl:otherwise>\r\n   </xsl:choose>\r\n  </body>\r\n </html>\r\n</xsl:template>\r\n");
        // The page frame with the strip, and the message shown when the strip was altered.
        sb.Append($"<xsl:template name=\"mo-cerceve\">\r\n <div class=\"sayfa\">\r\n  <xsl:apply-templates select=\"{(despatch ? "dsp:DespatchAdvice" : "inv:Invoice")}\" mode=\"govde\"/>\r\n  <xsl:call-template name=\"mo-serit\"/>\r\n </div>\r\n</xsl:template>\r\n");
        // Fixed message shown in place of the page, the line table or the totals when a strip
        // check fails; mo-satirlar and mo-toplamlar call it as well.
        sb.Append("<xsl:template name=\"mo-bozuk\">\r\n");
        // Inline styles keep the message readable without depending on the generated CSS classes.
        sb.Append(" <div class=\"mo-butunluk-bozuk\" style=\"max-width:640px;margin:40px auto;padding:20px 24px;border:2px solid #b91c1c;background:#fef2f2;color:#7f1d1d;font-family:Arial,Helvetica,sans-serif;font-size:14px\">\r\n");
        // Fixed text passed through X so the markup stays well formed.
        sb.Append($"  <div style=\"font-size:18px;font-weight:bold;margin-bottom:8px\">{X("Bu görünüm şablonunun bütünlüğü bozulmuştur.")}</div>\r\n");
        sb.Append($"  <div>{X("Şablondaki BraviVo kartı değiştirilmiş ya da kaldırılmış; belge bu görünümle gösterilmez. Belgenin kendisi (UBL-TR XML) bundan etkilenmez; başka bir görünümle açılabilir.")}</div>\r\n");
        sb.Append(" </div>\r\n</xsl:template>\r\n");
        // The encoded strip text; decoded below and compared with the pieces.
        sb.Append($"<xsl:variable name=\"mo-x\">{X(BraviVoStrip.Encode(text, kind))}</xsl:variable>\r\n");

        // Appends the body template for the kind. The despatch body brings its own line and totals
        // templates, while the invoice body appends the invoice ones after itself.
        if (despatch)
            sb.Append(StandardDespatchBody(d));
        else
            sb.Append(StandardInvoiceBody(d, kind));

        // Second piece. Besides its place in $mo-s, $mo-ok requires its raw text to occur inside
        // $mo-s.
        sb.Append($"<xsl:variable name=\"mo-a2\">{X(pieces[1])}</xsl:variable>\r\n");
        // Target alphabet for decoding: $mo-k translates $mo-x from the $mo-k2 characters into
        // these.
        sb.Append($"<xsl:variable name=\"mo-k1\">{X(kodlari)}</xsl:variable>\r\n");
        // Party, address, identifier, row, number, date and unit templates used by both kinds.
        sb.Append(CommonTemplates());
        // Amount-in-words templates and mode y, which only the invoice's st-yazi-kutusu uses.
        if (!despatch) sb.Append(StandardCommonTemplates());
        // odeme is needed by the invoice payment row and by the internet-sale block.
        if (!despatch) sb.Append(PaymentTemplate());
        // Code-table variables; the invoice-only tables are left out of despatch sheets.
        sb.Append(StandardTableVariables(despatch));
        // st-ad, st-kodlu, mode v and st-ozet, which the kind-specific fields below call.
        sb.Append(AdLookup);
        // Kind-specific named templates that the body calls: st-bilgi-ek, st-ek-blok, the
        // recipient block, line extras and totals extras.
        sb.Append(despatch ? StandardDespatchFields : StandardInvoiceFields(kind));
        // Third piece; $mo-s joins it directly to the second, without a space.
        sb.Append($"<xsl:variable name=\"mo-a3\">{X(pieces[2])}</xsl:variable>\r\n");
        // Remainder of the length split, either 0 or 1.
        sb.Append($"<xsl:variable name=\"mo-n2\" select=\"{len - 2 * half}\"/>\r\n");
        // The strip style, escaped. styleText contains none of the five escaped characters, so the
        // parsed value has exactly styleText.Length characters, which is the number $mo-z
        // compares.
        sb.Append($"<xsl:variable name=\"mo-st\">{X(styleText)}</xsl:variable>\r\n");
        // Source alphabet for the decoding translate.
        sb.Append($"<xsl:variable name=\"mo-k2\">{X(kodlar)}</xsl:variable>\r\n");
        // Strip markup from the strip helper, inserted as is.
        sb.Append($"{BraviVoStrip.Markup}\r\n");
        // Logo text inserted as is. $mo-z compares its parsed length with the strip helper's logo
        // length.
        sb.Append($"<xsl:variable name=\"mo-l\">{BraviVoStrip.Logo}</xsl:variable>\r\n");
        // Three six-character samples, which $mo-z compares with the logo text at the positions
        // the strip helper lists.
        sb.Append($"<xsl:variable name=\"mo-lk\">{BraviVoStrip.LogoSamples}</xsl:variable>\r\n");
        // Fourth piece, preceded by a space in $mo-s.
        sb.Append($"<xsl:variable name=\"mo-a4\">{X(pieces[3])}</xsl:variable>\r\n");
        // Fifth piece, also preceded by a space in $mo-s.
        sb.Append($"<xsl:variable name=\"mo-a5\">{X(pieces[4])}</xsl:variable>\r\n");
        // The strip counts as intact only if its text, logo and style all match what was
        // generated.
        sb.Append("<xsl:variable name=\"mo-s\" select=\"concat($mo-a1,$mo-a2,$mo-a3,' ',$mo-a4,' ',$mo-a5)\"/>\r\n");
        // The decoded text must equal the pieces and have the expected length.
        sb.Append("<xsl:variable name=\"mo-k\" select=\"translate($mo-x,$mo-k2,$mo-k1) = $mo-s and string-length($mo-s) = $mo-n1 * 2 + $mo-n2\"/>\r\n");
        // $mo-z requires four things: the logo's length equals the generated logo's length, and
        // the three six-character slices at the sample positions equal $mo-lk. The style variable
        // must also keep its generated length and opening declarations, and must contain the
        // bottom offset. This check guards the totals block directly and, through $mo-ok, the
        // whole page.
        sb.Append($"<xsl:variable name=\"mo-z\" select=\"string-length($mo-l) = {BraviVoStrip.Logo.Length} and concat(substring($mo-l,{BraviVoStrip.LogoSamplePositions[0]},6),substring($mo-l,{BraviVoStrip.LogoSamplePositions[1]},6),substring($mo-l,{BraviVoStrip.LogoSamplePositions[2]},6)) = $mo-lk and string-length($mo-st) = {styleText.Length} and starts-with($mo-st,'all:revert !important;display:block !important;visibility:visible !important;opacity:1 !important;position:absolute !important') and contains($mo-st,'bottom:22px !important')\"/>\r\n");
        // On top of the two checks, the second piece must appear in the joined text, and its last
        // fifteen characters must be fixed. substring from position length − 14 takes the final
        // fifteen characters.
        sb.Append($"<xsl:variable name=\"mo-ok\" select=\"$mo-k and $mo-z and contains($mo-s,'{pieces[1]}') and substring($mo-s,string-length($mo-s)-14) = 'bravivo.example'\"/>\r\n");

        // Closing tag in the long form. MinifyPart turns it into </x:stylesheet>, which is the
        // form Minify searches for when adding template r.
        sb.Append("</xsl:stylesheet>\r\n");
        // CRLF is replaced across the whole text before Minify, because pinned spans (CDATA and
        // user text) skip MinifyPart and would otherwise keep their CRLF.
        return Minify(sb.ToString().Replace("\r\n", "\n", StringComparison.Ordinal));
    }

    // ------------------------------------------------------------------
    // The page pieces, expressed over the profile.

    private static string StandardLogo(TemplateDefinition d)
    {
        var logo = d.Logo;
        // Without a logo an empty div remains, so the CSS height of .st-logo keeps the middle
        // column's layout. The MIME type and base64 text go into the data URI without escaping; on
        // the preview path, PreviewSafe limits both to image types and base64 characters.
        return logo is null ? "<div class=\"st-logo\"></div>"
            : $"<div class=\"st-logo\"><img alt=\"Logo\" src=\"data:{logo.MimeType};base64,{logo.Base64}\"/></div>";
    }

    // The document title; the combined invoice picks e-Arşiv or e-Fatura from the profile at
    // render time.
    private static string TitleMarkup(DocumentKind kind) => kind == DocumentKind.EFatura
        ? "<xsl:choose><xsl:when test=\"$earsiv\">e-Arşiv Fatura</xsl:when><xsl:otherwise>e-Fatura</xsl:otherwise></xsl:choose>"
        : X(DocumentLabel(kind));

    /// <summary>
    /// Every branch ends in a .st-kase div, so the middle column keeps its height with or without
    /// an image.
    /// </summary>
    private static string StandardStamp(TemplateDefinition d, DocumentKind kind)
    {
        var stamp = d.Stamp;
        // No stamp on despatch advices; on the combined invoice only when it renders as e-Arşiv.
        if (stamp is null || kind == DocumentKind.EIrsaliye) return "<div class=\"st-kase\"></div>";
        // A data URI image built the same way as the logo.
        string body = $"<div class=\"st-kase\"><img alt=\"Kaşe / imza\" src=\"data:{stamp.MimeType};base64,{stamp.Base64}\"/></div>";
        // Only the combined invoice defers to $earsiv at render time; the e-archive kinds get the
        // image unconditionally.
        return kind == DocumentKind.EFatura
            ? $"<xsl:choose><xsl:when test=\"$earsiv\">{body}</xsl:when><xsl:otherwise>{"<div class=\"st-kase\"></div>"}</xsl:otherwise></xsl:choose>"
            : body;
    }

    // The tax administration emblem and the document title.
    private static string StandardGib(DocumentKind kind) => $"<div class=\"gib\"><img alt=\"Gelir İdaresi Başkanlığı\" width=\"86\" height=\"86\" src=\"data:image/jpeg;base64,{GibEmblem.Value}\"/></div>"
        + $"<div class=\"belge-turu\">{TitleMarkup(kind)}</div>";

    // The notes block: the document's notes plus the template's fixed note. On invoices, notes
    // already shown as the amount in words are left out.
    private static string StandardNotes(TemplateDefinition d, bool despatch)
    {
        // The invoice condition also drops notes in $yn. count(.|$yn) != count($yn) is the XPath
        // 1.0 way to say the node is not in $yn, since the union grows only for a node it does not
        // already hold. With two notes in $yn, a note among them leaves the count at 2 and is
        // skipped.
        string cond = despatch
            ? "normalize-space(.) != ''" : "normalize-space(.) != '' and count(.|$yn) != count($yn)";
        // Decided at generation time, so the template's note is either written into the sheet or
        // not. A blank or whitespace-only note counts as absent.
        bool standardNote = !string.IsNullOrWhiteSpace(d.Note);
        // The block appears when the document has a qualifying note or the template has its own.
        // The CSS class comes from parameter k through the attribute value template {$k}, written
        // with doubled braces inside the interpolated string. The template note is trimmed and
        // wrapped in U, so minification leaves it as typed.
        return $"<xsl:template name=\"st-notlar\">\r\n <xsl:param name=\"k\"/>\r\n" +
               $" <xsl:if test=\"cbc:Note[{cond}] or {(standardNote ? "true()" : "false()")}\">\r\n  <div class=\"{{$k}}\">\r\n   <div class=\"ara-baslik\">Notlar</div>\r\n   <xsl:for-each select=\"cbc:Note[{cond}]\"><p><xsl:value-of select=\".\"/></p></xsl:for-each>\r\n" +
               (standardNote ? $"   <p class=\"sablon-notu\">{U(d.Note.Trim())}</p>\r\n" : "") +
               "  </div>\r\n </xsl:if>\r\n</xsl:template>\r\n";
    }

    /// <summary>
    /// The class is placed inside a single-quoted XPath literal; callers pass only fixed class
    /// names, which contain no quotes.
    /// </summary>
    private static string StandardNotesCall(string cssClass) =>
        "<xsl:call-template name=\"st-notlar\"><xsl:with-param name=\"k\" select=\"'" + cssClass + "'\"/></xsl:call-template>";

    private static string StandardInvoiceBody(TemplateDefinition d, DocumentKind kind)
    {
        // The internet-sale kind adds the information block and its own form of the e-archive
        // notice.
        bool internetSale = kind == DocumentKind.EArsivInternet;
        // With BankaUstu the notes sit above the bank block; otherwise mo-toplamlar places them
        // beside the amount in words.
        bool notesAbove = d.NotesPosition == NotesPosition.BankaUstu;
        // The rows are collected first because they are written inside the banka template, which
        // is appended after the body.
        var rows = new StringBuilder();
        // The leading pipe means every key ends up enclosed in pipes, which is the form the
        // contains test in banka searches for.
        var refs = new StringBuilder("|"); // the template's accounts, skipped in the document's list
        foreach (var bank in d.Banks)
        {
            // Only the normalized and pretty forms are used. The first element of the result is
            // discarded, so an account is listed whatever that element reports.
            var (_, normalized, pretty) = Iban.Validate(bank.Iban);
            // Spaces are removed and the key is upper-cased so it compares with the document's
            // account ID, which the banka template upper-cases and strips of spaces with
            // translate.
            string key = new string(normalized.Where(c => c != ' ').ToArray()).ToUpperInvariant();
            // Only keys of 1 to 34 ASCII letters or digits join the list; 34 is the longest IBAN
            // length, and the restriction keeps the key plain text inside the XSL variable. The
            // row below is written either way.
            if (key.Length is > 0 and <= 34 && key.All(char.IsAsciiLetterOrDigit))
                refs.Append(key).Append('|');
            // Bank name, pretty IBAN and currency are user text, so each one is escaped and marked
            // with U.
            rows.Append($"    <tr><td>{U(bank.BankName)}</td><td class=\"mono\">{U(pretty)}</td><td class=\"orta\">{U(bank.Currency)}</td></tr>\r\n");
        }

        // The invoice body is a three-column header: seller and recipient on the left, logo,
        // emblem and stamp in the middle, and the QR code with document details on the right.
        // Below it come the ETTN line, the internet-sale block, other parties, lines, totals,
        // optional notes, banks and the e-archive notice. Karekod.Cell(false) is the invoice form
        // of the QR cell. The named templates the body calls are appended after it.
        return $"<xsl:template match=\"inv:Invoice\" mode=\"govde\">\r\n" +
            $" <table class=\"st-ust\"><tr>\r\n  <td class=\"st-sol\">\r\n   <div class=\"kutu\"><div class=\"govde\"><xsl:apply-templates select=\"cac:AccountingSupplierParty/cac:Party\" mode=\"taraf\"/></div></div>\r\n   <div class=\"kutu alici\"><div class=\"baslik\">Sayın</div><div class=\"govde\"><xsl:call-template name=\"st-alici\"/></div></div>\r\n  </td>\r\n  <td class=\"st-orta\">{StandardLogo(d)}{StandardGib(kind)}{StandardStamp(d, kind)}</td>\r\n  <td class=\"st-sag\">\r\n" +
            $"   <div class=\"st-qr\">{Karekod.Cell(false)}</div>\r\n" +
            "   <table class=\"bilgi\">\r\n    <xsl:call-template name=\"satir\"><xsl:with-param name=\"e\" select=\"'Özelleştirme No'\"/><xsl:with-param name=\"v\" select=\"cbc:CustomizationID\"/></xsl:call-template>\r\n    <xsl:if test=\"normalize-space(cbc:ProfileID)\"><tr><td>Senaryo</td><td><xsl:call-template name=\"st-kodlu\"><xsl:with-param name=\"t\" select=\"$st-t-senaryo\"/><xsl:with-param name=\"k\" select=\"string(cbc:ProfileID)\"/></xsl:call-template></td></tr></xsl:if>\r\n    <xsl:if test=\"normalize-space(cbc:InvoiceTypeCode)\"><tr><td>Fatura Tipi</td><td><xsl:call-template name=\"st-kodlu\"><xsl:with-param name=\"t\" select=\"$st-t-tip\"/><xsl:with-param name=\"k\" select=\"string(cbc:InvoiceTypeCode)\"/></xsl:call-template></td></tr></xsl:if>\r\n    <xsl:call-template name=\"satir\"><xsl:with-param name=\"e\" select=\"'Fatura No'\"/><xsl:with-param name=\"v\" select=\"cbc:ID\"/></xsl:call-template>\r\n    <xsl:if test=\"normalize-space(cbc:IssueDate)\"><tr><td>Fatura Tarihi</td><td><xsl:call-template name=\"tarih\"><xsl:with-param name=\"d\" select=\"cbc:IssueDate\"/></xsl:call-template></td></tr></xsl:if>\r\n    <xsl:if test=\"normalize-space(cbc:IssueTime)\"><tr><td>Fatura Saati</td><td><xsl:value-of select=\"substring(cbc:IssueTime,1,8)\"/></td></tr></xsl:if>\r\n    <xsl:for-each select=\"cac:DespatchDocumentReference[normalize-space(cbc:ID)]\">\r\n     <tr><td>İrsaliye No</td><td><xsl:value-of select=\"cbc:ID\"/><xsl:if test=\"normalize-space(cbc:IssueDate)\"> · <xsl:call-template name=\"tarih\"><xsl:with-param name=\"d\" select=\"cbc:IssueDate\"/></xsl:call-template></xsl:if></td></tr>\r\n    </xsl:for-each>\r\n    <xsl:for-each select=\"cac:OrderReference[normalize-space(cbc:ID)]\">\r\n     <tr><td>Sipariş No</td><td><xsl:value-of select=\"cbc:ID\"/><xsl:if test=\"normalize-space(cbc:IssueDate)\"> · <xsl:call-template name=\"tarih\"><xsl:with-param name=\"d\" select=\"cbc:IssueDate\"/></xsl:call-template></xsl:if></td></tr>\r\n    </xsl:for-each>\r\n    <xsl:for-each select=\"cac:BillingReference/cac:InvoiceDocumentReference[normalize-space(cbc:ID)]\">\r\n     <tr><td>İade Edilen Fatura</td><td><xsl:value-of select=\"cbc:ID\"/><xsl:if test=\"normalize-space(cbc:IssueDate)\"> · <xsl:call-template name=\"tarih\"><xsl:with-param name=\"d\" select=\"cbc:IssueDate\"/></xsl:call-template></xsl:if></td></tr>\r\n    </xsl:for-each>\r\n    <xsl:if test=\"normalize-space(cac:Delivery/cbc:ActualDeliveryDate)\"><tr><td>Teslim Tarihi</td><td><xsl:call-template name=\"tarih\"><xsl:with-param name=\"d\" select=\"cac:Delivery/cbc:ActualDeliveryDate\"/></xsl:call-template></td></tr></xsl:if>\r\n    <xsl:if test=\"normalize-space(cac:PaymentMeans/cbc:PaymentDueDate)\"><tr><td>Son Ödeme Tarihi</td><td><xsl:call-template name=\"tarih\"><xsl:with-param name=\"d\" select=\"cac:PaymentMeans/cbc:PaymentDueDate\"/></xsl:call-template></td></tr></xsl:if>\r\n"
            // The document currency row, left out for TRY.
            + "    <xsl:if test=\"normalize-space(cbc:DocumentCurrencyCode) and cbc:DocumentCurrencyCode != 'TRY'\"><tr><td>Para Birimi</td><td><xsl:value-of select=\"cbc:DocumentCurrencyCode\"/></td></tr></xsl:if>\r\n"
            + "    <xsl:call-template name=\"st-bilgi-ek\"/>\r\n   </table>\r\n  </td>\r\n </tr></table>\r\n" +
            " <xsl:if test=\"normalize-space(cbc:UUID)\"><div class=\"ettn\"><span class=\"etiket\">ETTN: </span><span class=\"mono\"><xsl:value-of select=\"cbc:UUID\"/></span></div></xsl:if>\r\n" +
            (internetSale ? InternetSale() : "") + "\r\n" +
            " <xsl:call-template name=\"st-ek-blok\"/>\r\n <xsl:call-template name=\"mo-satirlar\"/>\r\n <xsl:call-template name=\"mo-toplamlar\"/>\r\n" +
            (notesAbove ? "  " + StandardNotesCall("notlar") + "\n" : "") +
            "  <xsl:call-template name=\"banka\"/>\n" +
            (internetSale ? $"  {StandardIndicator(true)}\n"
                : kind == DocumentKind.EFatura ? $"  {StandardIndicator(false)}\n" : "") +
            "</xsl:template>\r\n" +
            StandardInvoiceLines +
            StandardInvoiceTotals(notesAbove) +
            StandardYaziKutusu +
            StandardBankAndNotes(d, refs.ToString(), rows.ToString());
    }

    // The e-archive notice; on the combined invoice only for the e-archive profile. Documents
    // delivered on paper (KAGIT) don't get it.
    private static string StandardIndicator(bool internetSale) =>
        "<xsl:if test=\"" + (internetSale ? "not(" : "$earsiv and not(") +
        "cac:AdditionalDocumentReference[cbc:DocumentType='KAGIT'])\"><div class=\"ibare\">e-Arşiv izni kapsamında elektronik ortamda iletilmiştir.</div></xsl:if>";

    // The invoice line table; replaced by the integrity message when the strip check fails.
    private static string StandardInvoiceLines => "<xsl:template name=\"mo-satirlar\">\r\n <xsl:choose>\r\n  <xsl:when test=\"$mo-k\">\r\n   <xsl:variable name=\"tevkifat\" select=\"count(cac:InvoiceLine/cac:WithholdingTaxTotal) &gt; 0\"/>\r\n   <xsl:variable name=\"tiade\" select=\"cbc:InvoiceTypeCode='TEVKIFATIADE'\"/>\r\n" +
        "   <table class=\"satirlar\">\r\n    <thead><tr><th class=\"no\">Sıra</th><th>Mal / Hizmet</th><th class=\"sag\">Miktar</th><th class=\"sag\">Birim Fiyat</th><th class=\"sag\">İskonto</th><th class=\"sag\"><xsl:choose><xsl:when test=\"$tiade\">İade Edilen Mal Oranı</xsl:when><xsl:otherwise>KDV %</xsl:otherwise></xsl:choose></th><th class=\"sag\">KDV Tutarı</th><xsl:if test=\"$tevkifat\"><th class=\"sag\">Tevkifat</th></xsl:if><xsl:if test=\"$tiade\"><th class=\"sag\">Tevkifatsız KDV Tutarı</th></xsl:if><th class=\"sag\"><xsl:choose><xsl:when test=\"$tiade\">İadeye Konu İşlem Bedeli</xsl:when><xsl:otherwise>Tutar</xsl:otherwise></xsl:choose></th></tr></thead>\r\n" +
        "    <tbody>\r\n     <xsl:for-each select=\"cac:InvoiceLine\">\r\n      <xsl:variable name=\"kdv\" select=\"cac:TaxTotal/cac:TaxSubtotal[cac:TaxCategory/cac:TaxScheme/cbc:TaxTypeCode='0015']\"/>\r\n      <xsl:variable name=\"vgz\" select=\"$kdv[1]/cbc:CalculationSequenceNumeric = -1\"/>\r\n      <tr>\r\n       <td class=\"no\"><xsl:value-of select=\"cbc:ID\"/></td>\r\n       <td><xsl:value-of select=\"cac:Item/cbc:Name\"/><xsl:call-template name=\"st-kalem-alt\"/><xsl:call-template name=\"st-kalem-ek\"/></td>\r\n       <td class=\"sag\"><xsl:value-of select=\"format-number(cbc:InvoicedQuantity,'#.##0,########','tr')\"/><xsl:text> </xsl:text><xsl:call-template name=\"birim\"><xsl:with-param name=\"k\" select=\"cbc:InvoicedQuantity/@unitCode\"/></xsl:call-template></td>\r\n       <td class=\"sag\"><xsl:apply-templates select=\"cac:Price/cbc:PriceAmount\" mode=\"p\"/></td>\r\n       <td class=\"sag\"><xsl:choose>\r\n        <xsl:when test=\"cac:AllowanceCharge[cbc:ChargeIndicator='false'][normalize-space(cbc:Amount) and number(cbc:Amount) != 0]\">\r\n         <xsl:for-each select=\"cac:AllowanceCharge[cbc:ChargeIndicator='false'][normalize-space(cbc:Amount) != '' and number(cbc:Amount) != 0]\"><div><xsl:if test=\"normalize-space(cbc:MultiplierFactorNumeric)\">%<xsl:value-of select=\"format-number(cbc:MultiplierFactorNumeric * 100,'#.##0,##','tr')\"/> · </xsl:if><xsl:call-template name=\"tutar\"><xsl:with-param name=\"n\" select=\"cbc:Amount\"/></xsl:call-template></div></xsl:for-each>\r\n" +
        "        </xsl:when>\r\n        <xsl:otherwise>-</xsl:otherwise></xsl:choose></td>\r\n       <td class=\"sag\"><xsl:if test=\"$kdv\">%<xsl:choose><xsl:when test=\"$vgz\">0</xsl:when><xsl:otherwise><xsl:value-of select=\"format-number($kdv[1]/cbc:Percent,'#.##0,##','tr')\"/></xsl:otherwise></xsl:choose></xsl:if></td>\r\n       <td class=\"sag\"><xsl:choose><xsl:when test=\"$vgz\">0,00 <xsl:call-template name=\"pb\"><xsl:with-param name=\"c\" select=\"$kdv[1]/cbc:TaxAmount/@currencyID\"/></xsl:call-template></xsl:when><xsl:otherwise><xsl:call-template name=\"tutar\"><xsl:with-param name=\"n\" select=\"$kdv[1]/cbc:TaxAmount\"/></xsl:call-template></xsl:otherwise></xsl:choose></td>\r\n" +
        "       <xsl:if test=\"$tevkifat\"><td class=\"sag\"><xsl:for-each select=\"cac:WithholdingTaxTotal/cac:TaxSubtotal\"><div>%<xsl:value-of select=\"format-number(cbc:Percent,'#.##0,##','tr')\"/> · <xsl:call-template name=\"tutar\"><xsl:with-param name=\"n\" select=\"cbc:TaxAmount\"/></xsl:call-template></div></xsl:for-each></td></xsl:if>\r\n" +
        "       <xsl:if test=\"$tiade\"><td class=\"sag\"><xsl:call-template name=\"tutar\"><xsl:with-param name=\"n\" select=\"$kdv[1]/cbc:TaxableAmount\"/></xsl:call-template></td></xsl:if><td class=\"sag\"><xsl:call-template name=\"tutar\"><xsl:with-param name=\"n\" select=\"cbc:LineExtensionAmount\"/></xsl:call-template></td>\r\n      </tr>\r\n     </xsl:for-each>\r\n    </tbody>\r\n   </table>\r\n" +
        "  </xsl:when>\r\n  <xsl:otherwise><xsl:call-template name=\"mo-bozuk\"/></xsl:otherwise>\r\n </xsl:choose>\r\n</xsl:template>\r\n";

    // The amount in words and the totals; the notes sit beside them unless placed above the
    // bank accounts.
    private static string StandardInvoiceTotals(bool notesAbove) => "<xsl:template name=\"mo-toplamlar\">\r\n <xsl:if test=\"$mo-z\">\r\n" +
        "  <table class=\"st-alt\"><tr>\r\n   <td class=\"st-yazi\">\r\n    <xsl:call-template name=\"st-yazi-kutusu\"/>\r\n" +
        (notesAbove ? "" : "    " + StandardNotesCall("notlar yazida") + "\n") +
        "   </td>\r\n" +
        "   <td class=\"st-top\">\r\n    <div class=\"toplamlar\">\r\n     <table class=\"toplam\">\r\n" +
        "      <xsl:if test=\"count(cac:InvoiceLine) &gt; 0 and string(number(sum(cac:InvoiceLine/cbc:InvoicedQuantity))) != 'NaN'\"><tr><td>Miktar Toplamı</td><td class=\"sag\"><xsl:value-of select=\"format-number(sum(cac:InvoiceLine/cbc:InvoicedQuantity),'#.##0,########','tr')\"/></td></tr></xsl:if>\r\n" +
        "      <xsl:for-each select=\"cac:LegalMonetaryTotal\">\r\n" +
        "       <xsl:if test=\"normalize-space(cbc:LineExtensionAmount)\"><tr><td><xsl:choose><xsl:when test=\"../cbc:InvoiceTypeCode='TEVKIFATIADE'\">İadeye Konu İşlem Bedeli</xsl:when><xsl:otherwise>Mal Hizmet Toplam Tutarı</xsl:otherwise></xsl:choose></td><td class=\"sag\"><xsl:call-template name=\"tutar\"><xsl:with-param name=\"n\" select=\"cbc:LineExtensionAmount\"/></xsl:call-template></td></tr></xsl:if>\r\n" +
        "       <xsl:if test=\"normalize-space(cbc:AllowanceTotalAmount) and number(cbc:AllowanceTotalAmount) != 0\"><tr><td>Toplam İskonto</td><td class=\"sag\"><xsl:call-template name=\"tutar\"><xsl:with-param name=\"n\" select=\"cbc:AllowanceTotalAmount\"/></xsl:call-template></td></tr></xsl:if>\r\n" +
        "       <xsl:if test=\"normalize-space(cbc:ChargeTotalAmount) and number(cbc:ChargeTotalAmount) != 0\"><tr><td><xsl:choose><xsl:when test=\"../cac:AllowanceCharge[starts-with(cbc:AllowanceChargeReason,'HKS')]\">Toplam Masraflar</xsl:when><xsl:otherwise>Toplam Artırım</xsl:otherwise></xsl:choose></td><td class=\"sag\"><xsl:call-template name=\"tutar\"><xsl:with-param name=\"n\" select=\"cbc:ChargeTotalAmount\"/></xsl:call-template></td></tr></xsl:if>\r\n" +
        "       <xsl:if test=\"normalize-space(cbc:TaxExclusiveAmount)\"><tr><td class=\"ayrac\">Vergi Hariç Tutar</td><td class=\"sag ayrac\"><xsl:call-template name=\"tutar\"><xsl:with-param name=\"n\" select=\"cbc:TaxExclusiveAmount\"/></xsl:call-template></td></tr></xsl:if>\r\n      </xsl:for-each>\r\n" +
        "      <xsl:for-each select=\"cac:TaxTotal/cac:TaxSubtotal[not(cbc:CalculationSequenceNumeric = -1)]\">\r\n" +
        "       <xsl:variable name=\"ad\"><xsl:call-template name=\"st-vergi-adi\"/></xsl:variable>\r\n" +
        "       <xsl:variable name=\"oran\"><xsl:if test=\"normalize-space(cbc:Percent)\"> (%<xsl:value-of select=\"format-number(cbc:Percent,'#.##0,##','tr')\"/>)</xsl:if></xsl:variable>\r\n" +
        "       <xsl:if test=\"normalize-space(cbc:TaxableAmount)\"><tr><td><xsl:value-of select=\"$ad\"/> Matrahı<xsl:value-of select=\"$oran\"/></td><td class=\"sag\"><xsl:call-template name=\"tutar\"><xsl:with-param name=\"n\" select=\"cbc:TaxableAmount\"/></xsl:call-template></td></tr></xsl:if>\r\n       <xsl:variable name=\"ayrac\"><xsl:if test=\"position() = last()\"> ayrac</xsl:if></xsl:variable>\r\n" +
        "       <xsl:if test=\"normalize-space(cbc:TaxAmount)\"><tr><td class=\"{$ayrac}\">Hesaplanan <xsl:value-of select=\"$ad\"/><xsl:value-of select=\"$oran\"/></td><td class=\"sag{$ayrac}\"><xsl:call-template name=\"tutar\"><xsl:with-param name=\"n\" select=\"cbc:TaxAmount\"/></xsl:call-template></td></tr></xsl:if>\r\n      </xsl:for-each>\r\n" +
        "      <xsl:for-each select=\"cac:WithholdingTaxTotal[1]/cac:TaxSubtotal[normalize-space(cbc:TaxAmount)]\">\r\n" +
        "       <tr><td>KDV Tevkifat Tutarı<xsl:if test=\"normalize-space(cac:TaxCategory/cac:TaxScheme/cbc:TaxTypeCode)\"> (kod <xsl:value-of select=\"cac:TaxCategory/cac:TaxScheme/cbc:TaxTypeCode\"/><xsl:if test=\"normalize-space(cbc:Percent)\"> · %<xsl:value-of select=\"format-number(cbc:Percent,'#.##0,##','tr')\"/></xsl:if>)</xsl:if></td><td class=\"sag\"><xsl:call-template name=\"tutar\"><xsl:with-param name=\"n\" select=\"cbc:TaxAmount\"/></xsl:call-template></td></tr>\r\n      </xsl:for-each>\r\n" +
        "      <xsl:if test=\"count(cac:WithholdingTaxTotal[1]/cac:TaxSubtotal) &gt; 1\"><tr><td>Toplam KDV Tevkifat Tutarı</td><td class=\"sag\"><xsl:call-template name=\"tutar\"><xsl:with-param name=\"n\" select=\"cac:WithholdingTaxTotal[1]/cbc:TaxAmount\"/></xsl:call-template></td></tr></xsl:if>\r\n" +
        "      <xsl:call-template name=\"st-toplam-ek\"/>\r\n" +
        "      <xsl:if test=\"normalize-space(cac:TaxTotal[1]/cbc:TaxAmount)\">\r\n" +
        "       <tr><td><xsl:choose><xsl:when test=\"cac:TaxTotal/cac:TaxSubtotal[cac:TaxCategory/cac:TaxScheme/cbc:TaxTypeCode != '0015']\">Toplam Vergi</xsl:when><xsl:otherwise>Toplam KDV</xsl:otherwise></xsl:choose></td><td class=\"sag\"><xsl:call-template name=\"tutar\"><xsl:with-param name=\"n\" select=\"cac:TaxTotal[1]/cbc:TaxAmount\"/></xsl:call-template></td></tr>\r\n      </xsl:if>\r\n" +
        "      <xsl:for-each select=\"cac:LegalMonetaryTotal[normalize-space(cbc:TaxInclusiveAmount)]\">\r\n" +
        "       <tr><td>Vergiler Dahil Toplam Tutar</td><td class=\"sag\"><xsl:call-template name=\"tutar\"><xsl:with-param name=\"n\" select=\"cbc:TaxInclusiveAmount\"/></xsl:call-template></td></tr>\r\n      </xsl:for-each>\r\n" +
        "      <xsl:for-each select=\"cac:PricingExchangeRate[normalize-space(cbc:CalculationRate)]\">\r\n" +
        "       <tr><td>Döviz Kuru</td><td class=\"sag\">1 <xsl:value-of select=\"cbc:SourceCurrencyCode\"/> = <xsl:value-of select=\"format-number(cbc:CalculationRate,'#.##0,######','tr')\"/><xsl:text> </xsl:text><xsl:call-template name=\"pb\"><xsl:with-param name=\"c\" select=\"cbc:TargetCurrencyCode\"/></xsl:call-template></td></tr>\r\n" +
        "      </xsl:for-each>\r\n     </table>\r\n" +
        "     <xsl:for-each select=\"cac:LegalMonetaryTotal[normalize-space(cbc:PayableAmount)]\">\r\n      <table class=\"odenecek\"><tr><td>Ödenecek Tutar</td><td class=\"sag\"><xsl:call-template name=\"tutar\"><xsl:with-param name=\"n\" select=\"cbc:PayableAmount\"/></xsl:call-template></td></tr></table>\r\n     </xsl:for-each>\r\n" +
        "    </div>\r\n   </td>\r\n  </tr></table>\r\n </xsl:if>\r\n" +
        " <xsl:if test=\"not($mo-z)\"><xsl:call-template name=\"mo-bozuk\"/></xsl:if>\r\n" +
        "</xsl:template>\r\n";

    /// <summary>
    /// $yazi holds the amount-in-words notes that $yn found. $hesap computes the words from
    /// PayableAmount only when it is numeric, no such note exists, and it lies strictly between
    /// −10^15 and 10^15. The box also lists exemption reasons and withholding reason codes, and,
    /// for a TAXFREE buyer with a tax-representative exemption code, the VAT OFF line. It appears
    /// when any of these exists, and the Yazı ile heading appears only with $yazi or $hesap. Notes
    /// are shown through mode y, which strips their label.
    /// </summary>
    private const string StandardYaziKutusu = "<xsl:template name=\"st-yazi-kutusu\">\r\n <xsl:variable name=\"yazi\" select=\"$yn[normalize-space(.)]\"/>\r\n <xsl:variable name=\"odenecek\" select=\"cac:LegalMonetaryTotal/cbc:PayableAmount\"/>\r\n <xsl:variable name=\"hesap\" select=\"string(number($odenecek)) != 'NaN' and not($yazi) and number($odenecek) &lt; 1000000000000000 and number($odenecek) &gt; -1000000000000000\"/>\r\n <xsl:variable name=\"istisna\" select=\"cac:TaxTotal/cac:TaxSubtotal/cac:TaxCategory[normalize-space(cbc:TaxExemptionReasonCode) != '' or normalize-space(cbc:TaxExemptionReason) != '']\"/>\r\n <xsl:variable name=\"tev\" select=\"cac:WithholdingTaxTotal[1]/cac:TaxSubtotal[normalize-space(cac:TaxCategory/cac:TaxScheme/cbc:TaxTypeCode)]\"/>\r\n <xsl:variable name=\"vatoff\" select=\"cac:BuyerCustomerParty/cac:Party/cac:PartyIdentification/cbc:ID[@schemeID='PARTYTYPE'][. = 'TAXFREE'] and cac:TaxRepresentativeParty/cac:PartyTaxScheme/cbc:ExemptionReasonCode\"/>\r\n" +
        " <xsl:if test=\"$yazi or $hesap or $istisna or $tev or $vatoff\">\r\n  <div class=\"yazi-ile\">\r\n" +
        "   <xsl:if test=\"$yazi or $hesap\"><div class=\"ara-baslik\">Yazı ile</div></xsl:if>\r\n" +
        "   <xsl:for-each select=\"$yazi\"><div class=\"tutar-yazi\"><xsl:apply-templates select=\".\" mode=\"y\"/></div></xsl:for-each>\r\n" +
        "   <xsl:if test=\"$hesap\"><div class=\"tutar-yazi\"><xsl:call-template name=\"st-yazi\"><xsl:with-param name=\"tutar\" select=\"$odenecek\"/><xsl:with-param name=\"pb\" select=\"$odenecek/@currencyID\"/></xsl:call-template></div></xsl:if>\r\n" +
        "   <xsl:for-each select=\"$istisna\"><div class=\"kucuk\">İstisna / muafiyet: <xsl:choose><xsl:when test=\"normalize-space(cbc:TaxExemptionReason)\"><xsl:value-of select=\"cbc:TaxExemptionReasonCode\"/><xsl:if test=\"normalize-space(cbc:TaxExemptionReasonCode)\"> · </xsl:if><xsl:value-of select=\"cbc:TaxExemptionReason\"/></xsl:when><xsl:otherwise><xsl:call-template name=\"st-kodlu\"><xsl:with-param name=\"t\" select=\"$st-t-istisna\"/><xsl:with-param name=\"k\" select=\"string(cbc:TaxExemptionReasonCode)\"/></xsl:call-template></xsl:otherwise></xsl:choose></div></xsl:for-each>\r\n" +
        "   <xsl:for-each select=\"$tev\"><div class=\"kucuk\">Tevkifat Sebebi: <xsl:call-template name=\"st-kodlu\"><xsl:with-param name=\"t\" select=\"$st-t-tevkifat\"/><xsl:with-param name=\"k\" select=\"string(cac:TaxCategory/cac:TaxScheme/cbc:TaxTypeCode)\"/></xsl:call-template><xsl:if test=\"normalize-space(cbc:Percent)\"> · %<xsl:value-of select=\"format-number(cbc:Percent,'#.##0,##','tr')\"/></xsl:if></div></xsl:for-each>\r\n" +
        "   <xsl:if test=\"$vatoff\"><div class=\"vatoff\">VAT OFF - NO CASH REFUND</div></xsl:if>\r\n  </div>\r\n </xsl:if>\r\n</xsl:template>\r\n";

    // The notes block, then the template's bank accounts followed by those in the document that
    // the template doesn't already list.
    private static string StandardBankAndNotes(TemplateDefinition d, string tb, string rows) =>
        StandardNotes(d, false) +
        "<xsl:template name=\"banka\">\r\n" +
        " <xsl:variable name=\"tb\">" + tb + "</xsl:variable>\r\n" +
        " <xsl:variable name=\"xml\" select=\"cac:PaymentMeans/cac:PayeeFinancialAccount[normalize-space(cbc:ID) != '' and not(contains($tb,concat('|',translate(cbc:ID,'abcdefghijklmnopqrstuvwxyz ','ABCDEFGHIJKLMNOPQRSTUVWXYZ'),'|')))]\"/>\r\n" +
        $" <xsl:if test=\"{(d.Banks.Count > 0 ? "true()" : "false()")} or $xml\">\r\n" +
        "  <div class=\"blok\">\r\n   <div class=\"ara-baslik\">Banka Hesapları</div>\r\n   <table class=\"banka\">\r\n" +
        "    <tr><th>Banka</th><th>IBAN</th><th class=\"orta\">Para Birimi</th></tr>\r\n" + rows +
        "   <xsl:for-each select=\"$xml\">\r\n     <tr><td><xsl:choose><xsl:when test=\"normalize-space(cac:FinancialInstitutionBranch/cac:FinancialInstitution/cbc:Name)\"><xsl:value-of select=\"cac:FinancialInstitutionBranch/cac:FinancialInstitution/cbc:Name\"/></xsl:when><xsl:when test=\"normalize-space(cac:FinancialInstitutionBranch/cbc:Name)\"><xsl:value-of select=\"cac:FinancialInstitutionBranch/cbc:Name\"/></xsl:when><xsl:otherwise>Fatura belgesindeki hesap</xsl:otherwise></xsl:choose></td><td class=\"mono\"><xsl:value-of select=\"normalize-space(cbc:ID)\"/></td><td class=\"orta\"><xsl:choose><xsl:when test=\"normalize-space(cbc:CurrencyCode)\"><xsl:value-of select=\"cbc:CurrencyCode\"/></xsl:when><xsl:otherwise><xsl:value-of select=\"../../cbc:DocumentCurrencyCode\"/></xsl:otherwise></xsl:choose></td></tr>\r\n" +
        "    </xsl:for-each>\r\n   </table>\r\n  </div>\r\n </xsl:if>\r\n" +
        "</xsl:template>\r\n";

    /// <summary>
    /// The despatch body mirrors the invoice header but takes the supplier from
    /// DespatchSupplierParty and the recipient from st-alici-irsaliye. It adds a shipment block for
    /// each Shipment that carries delivery, carrier, plate, equipment, driver or address data. Its
    /// mo-satirlar adds outstanding-quantity, price and amount columns only when some line has
    /// them, and its mo-toplamlar shows line counts and the delivered-quantity sum. It has no bank
    /// block, amount in words or e-archive notice.
    /// </summary>
    private static string StandardDespatchBody(TemplateDefinition d)
    {
        // Same placement rule as the invoice: notes either above the end of the body or beside the
        // totals.
        bool notesAbove = d.NotesPosition == NotesPosition.BankaUstu;
        // Karekod.Cell(true) is the despatch form of the QR cell, and StandardStamp returns an
        // empty .st-kase div for this kind.
        return $"<xsl:template match=\"dsp:DespatchAdvice\" mode=\"govde\">\r\n" +
            $" <table class=\"st-ust\"><tr>\r\n  <td class=\"st-sol\">\r\n   <div class=\"kutu\"><div class=\"govde\"><xsl:apply-templates select=\"cac:DespatchSupplierParty/cac:Party\" mode=\"taraf\"/></div></div>\r\n   <div class=\"kutu alici\"><div class=\"baslik\">Sayın</div><div class=\"govde\"><xsl:call-template name=\"st-alici-irsaliye\"/></div></div>\r\n  </td>\r\n  <td class=\"st-orta\">{StandardLogo(d)}{StandardGib(DocumentKind.EIrsaliye)}{StandardStamp(d, DocumentKind.EIrsaliye)}</td>\r\n  <td class=\"st-sag\">\r\n" +
            $"   <div class=\"st-qr\">{Karekod.Cell(true)}</div>\r\n" +
            "   <table class=\"bilgi\">\r\n    <xsl:call-template name=\"satir\"><xsl:with-param name=\"e\" select=\"'Özelleştirme No'\"/><xsl:with-param name=\"v\" select=\"cbc:CustomizationID\"/></xsl:call-template>\r\n    <xsl:if test=\"normalize-space(cbc:ProfileID)\"><tr><td>Senaryo</td><td><xsl:call-template name=\"st-kodlu\"><xsl:with-param name=\"t\" select=\"$st-t-senaryo\"/><xsl:with-param name=\"k\" select=\"string(cbc:ProfileID)\"/></xsl:call-template></td></tr></xsl:if>\r\n    <xsl:if test=\"normalize-space(cbc:DespatchAdviceTypeCode)\"><tr><td>İrsaliye Tipi</td><td><xsl:call-template name=\"st-kodlu\"><xsl:with-param name=\"t\" select=\"$st-t-tip\"/><xsl:with-param name=\"k\" select=\"string(cbc:DespatchAdviceTypeCode)\"/></xsl:call-template></td></tr></xsl:if>\r\n    <xsl:call-template name=\"satir\"><xsl:with-param name=\"e\" select=\"'İrsaliye No'\"/><xsl:with-param name=\"v\" select=\"cbc:ID\"/></xsl:call-template>\r\n    <xsl:if test=\"normalize-space(cbc:IssueDate)\"><tr><td>Düzenlenme Tarihi</td><td><xsl:call-template name=\"tarih\"><xsl:with-param name=\"d\" select=\"cbc:IssueDate\"/></xsl:call-template></td></tr></xsl:if>\r\n    <xsl:if test=\"normalize-space(cbc:IssueTime)\"><tr><td>Düzenlenme Saati</td><td><xsl:value-of select=\"substring(cbc:IssueTime,1,8)\"/></td></tr></xsl:if>\r\n    <xsl:for-each select=\"cac:OrderReference[normalize-space(cbc:ID)]\">\r\n     <tr><td>Sipariş No</td><td><xsl:value-of select=\"cbc:ID\"/><xsl:if test=\"normalize-space(cbc:IssueDate)\"> · <xsl:call-template name=\"tarih\"><xsl:with-param name=\"d\" select=\"cbc:IssueDate\"/></xsl:call-template></xsl:if></td></tr>\r\n    </xsl:for-each>\r\n    <xsl:for-each select=\"cac:AdditionalDocumentReference[not(cac:Attachment)][normalize-space(cbc:ID)]\">\r\n     <tr><td>Ek Belge<xsl:if test=\"normalize-space(cbc:DocumentType)\"> (<xsl:value-of select=\"cbc:DocumentType\"/>)</xsl:if></td><td><xsl:value-of select=\"cbc:ID\"/><xsl:if test=\"normalize-space(cbc:IssueDate)\"> · <xsl:call-template name=\"tarih\"><xsl:with-param name=\"d\" select=\"cbc:IssueDate\"/></xsl:call-template></xsl:if><xsl:if test=\"normalize-space(cbc:DocumentDescription)\"> · <xsl:value-of select=\"cbc:DocumentDescription\"/></xsl:if></td></tr>\r\n    </xsl:for-each>\r\n    <xsl:call-template name=\"st-bilgi-ek\"/>\r\n   </table>\r\n  </td>\r\n </tr></table>\r\n" +
            " <xsl:if test=\"normalize-space(cbc:UUID)\"><div class=\"ettn\"><span class=\"etiket\">ETTN: </span><span class=\"mono\"><xsl:value-of select=\"cbc:UUID\"/></span></div></xsl:if>\r\n" +
            // The shipment details: dates, carrier, plates, equipment, driver and delivery address.
            " <xsl:for-each select=\"cac:Shipment[normalize-space(cac:Delivery/cac:Despatch/cbc:ActualDespatchDate) != '' or normalize-space(cac:Delivery/cac:Despatch/cbc:ActualDespatchTime) != '' or normalize-space(cac:Delivery/cac:CarrierParty) != '' or normalize-space(cac:ShipmentStage/cac:TransportMeans/cac:RoadTransport/cbc:LicensePlateID) != '' or normalize-space(cac:TransportHandlingUnit/cac:TransportEquipment/cbc:ID) != '' or normalize-space(cac:ShipmentStage/cac:DriverPerson/cbc:FirstName) != '' or normalize-space(cac:ShipmentStage/cac:DriverPerson/cbc:FamilyName) != '' or normalize-space(cac:Delivery/cac:DeliveryAddress) != '']\">\r\n" +
            "  <div class=\"blok sevk\">\r\n" +
            "   <div class=\"ara-baslik\">Sevk Bilgileri</div>\r\n" +
            "   <table class=\"bilgi sevk-t\">\r\n" +
            "    <xsl:if test=\"normalize-space(cac:Delivery/cac:Despatch/cbc:ActualDespatchDate)\"><tr><td>Fiili Sevk Tarihi</td><td><xsl:call-template name=\"tarih\"><xsl:with-param name=\"d\" select=\"cac:Delivery/cac:Despatch/cbc:ActualDespatchDate\"/></xsl:call-template></td></tr></xsl:if>\r\n" +
            "    <xsl:if test=\"normalize-space(cac:Delivery/cac:Despatch/cbc:ActualDespatchTime)\"><tr><td>Fiili Sevk Saati</td><td><xsl:value-of select=\"substring(cac:Delivery/cac:Despatch/cbc:ActualDespatchTime,1,5)\"/></td></tr></xsl:if>\r\n" +
            "    <xsl:for-each select=\"cac:Delivery/cac:CarrierParty[normalize-space(.)]\">\r\n" +
            "     <tr><td>Taşıyıcı</td><td><xsl:call-template name=\"taraf-adi\"/><xsl:for-each select=\"cac:PartyIdentification/cbc:ID[normalize-space(.)]\"> · <xsl:value-of select=\"@schemeID\"/>: <xsl:value-of select=\".\"/></xsl:for-each></td></tr>\r\n" +
            "    </xsl:for-each>\r\n" +
            "    <xsl:for-each select=\"cac:ShipmentStage/cac:TransportMeans/cac:RoadTransport/cbc:LicensePlateID[normalize-space(.)]\">\r\n" +
            "     <tr><td>Araç Plakası</td><td><xsl:value-of select=\".\"/></td></tr>\r\n" +
            "    </xsl:for-each>\r\n" +
            "    <xsl:for-each select=\"cac:TransportHandlingUnit/cac:TransportEquipment/cbc:ID[@schemeID='DORSEPLAKA'][normalize-space(.)]\">\r\n" +
            "     <tr><td>Dorse Plakası</td><td><xsl:value-of select=\".\"/></td></tr>\r\n" +
            "    </xsl:for-each>\r\n" +
            "    <xsl:for-each select=\"cac:TransportHandlingUnit/cac:TransportEquipment/cbc:ID[not(@schemeID='DORSEPLAKA')][normalize-space(.)]\">\r\n" +
            "     <tr><td>Taşıma Ekipmanı</td><td><xsl:value-of select=\".\"/></td></tr>\r\n" +
            "    </xsl:for-each>\r\n" +
            "    <xsl:for-each select=\"cac:ShipmentStage/cac:DriverPerson[normalize-space(cbc:FirstName) != '' or normalize-space(cbc:FamilyName) != '']\">\r\n" +
            "     <tr><td>Şoför</td><td><xsl:value-of select=\"concat(cbc:FirstName,' ',cbc:FamilyName)\"/><xsl:if test=\"normalize-space(cbc:NationalityID)\"> · TCKN: <xsl:value-of select=\"cbc:NationalityID\"/></xsl:if></td></tr>\r\n" +
            "    </xsl:for-each>\r\n" +
            "    <xsl:for-each select=\"cac:Delivery/cac:DeliveryAddress[normalize-space(.)]\">\r\n" +
            "     <tr><td>Teslim Adresi</td><td><xsl:call-template name=\"adres\"/></td></tr>\r\n" +
            "    </xsl:for-each>\r\n" +
            "   </table>\r\n" +
            "  </div>\r\n" +
            " </xsl:for-each>\r\n" +
            " <xsl:call-template name=\"st-ek-blok\"/>\r\n <xsl:call-template name=\"mo-satirlar\"/>\r\n <xsl:call-template name=\"mo-toplamlar\"/>\r\n" +
            (notesAbove ? "  " + StandardNotesCall("notlar") + "\n" : "") +
            "</xsl:template>\r\n" +
            // The despatch line table; optional columns appear only when some line has them.
            "<xsl:template name=\"mo-satirlar\">\r\n <xsl:choose>\r\n  <xsl:when test=\"$mo-k\">\r\n" +
            "   <xsl:variable name=\"fiyat\" select=\"cac:DespatchLine/cac:Shipment/cac:GoodsItem/cac:InvoiceLine/cac:Price/cbc:PriceAmount\"/>\r\n" +
            "   <xsl:variable name=\"tutar\" select=\"cac:DespatchLine/cac:Shipment/cac:GoodsItem/cac:InvoiceLine/cbc:LineExtensionAmount\"/>\r\n" +
            "   <xsl:variable name=\"kalan\" select=\"cac:DespatchLine/cbc:OutstandingQuantity\"/>\r\n" +
            "   <table class=\"satirlar\">\r\n" +
            "    <thead><tr><th class=\"no\">Sıra</th><th>Mal Kodu</th><th>Mal / Hizmet</th><th class=\"sag\">Gönderilen Miktar</th><th class=\"sag\">Birim</th><xsl:if test=\"$kalan\"><th class=\"sag\">Sonra Gönderilecek Miktar</th></xsl:if><xsl:if test=\"$fiyat\"><th class=\"sag\">Birim Fiyat</th></xsl:if><xsl:if test=\"$tutar\"><th class=\"sag\">Tutar</th></xsl:if></tr></thead>\r\n" +
            "    <tbody>\r\n     <xsl:for-each select=\"cac:DespatchLine\">\r\n      <tr>\r\n" +
            "       <td class=\"no\"><xsl:value-of select=\"cbc:ID\"/></td>\r\n" +
            "       <td><xsl:value-of select=\"cac:Item/cac:SellersItemIdentification/cbc:ID\"/></td>\r\n" +
            "       <td><xsl:value-of select=\"cac:Item/cbc:Name\"/><xsl:if test=\"normalize-space(cac:Item/cbc:Description)\"><div class=\"kucuk\"><xsl:value-of select=\"cac:Item/cbc:Description\"/></div></xsl:if>\r\n" +
            "        <xsl:for-each select=\"cbc:Note[normalize-space(.)]\"><div class=\"kucuk\"><xsl:value-of select=\".\"/></div></xsl:for-each><xsl:call-template name=\"st-kalem-ek\"/></td>\r\n" +
            "       <td class=\"sag\"><xsl:value-of select=\"format-number(cbc:DeliveredQuantity,'#.##0,########','tr')\"/></td>\r\n" +
            "       <td class=\"sag\"><xsl:call-template name=\"birim\"><xsl:with-param name=\"k\" select=\"cbc:DeliveredQuantity/@unitCode\"/></xsl:call-template></td>\r\n" +
            "       <xsl:if test=\"$kalan\"><td class=\"sag\"><xsl:if test=\"normalize-space(cbc:OutstandingQuantity)\"><xsl:value-of select=\"format-number(cbc:OutstandingQuantity,'#.##0,########','tr')\"/><xsl:text> </xsl:text><xsl:call-template name=\"birim\"><xsl:with-param name=\"k\" select=\"cbc:OutstandingQuantity/@unitCode\"/></xsl:call-template></xsl:if></td></xsl:if>\r\n" +
            "       <xsl:if test=\"$fiyat\"><td class=\"sag\"><xsl:apply-templates select=\"cac:Shipment/cac:GoodsItem/cac:InvoiceLine/cac:Price/cbc:PriceAmount\" mode=\"p\"/></td></xsl:if>\r\n" +
            "       <xsl:if test=\"$tutar\"><td class=\"sag\"><xsl:call-template name=\"tutar\"><xsl:with-param name=\"n\" select=\"cac:Shipment/cac:GoodsItem/cac:InvoiceLine/cbc:LineExtensionAmount\"/></xsl:call-template></td></xsl:if>\r\n" +
            "      </tr>\r\n     </xsl:for-each>\r\n    </tbody>\r\n   </table>\r\n" +
            "  </xsl:when>\r\n  <xsl:otherwise><xsl:call-template name=\"mo-bozuk\"/></xsl:otherwise>\r\n </xsl:choose>\r\n</xsl:template>\r\n" +
            // Line counts and the quantity total, with the notes beside them unless placed above.
            "<xsl:template name=\"mo-toplamlar\">\r\n <xsl:if test=\"$mo-z\">\r\n  <table class=\"st-alt\"><tr>\r\n   <td class=\"st-yazi\">\r\n" +
            (notesAbove ? "" : "    " + StandardNotesCall("notlar yazida") + "\n") +
            "   </td>\r\n   <td class=\"st-top\">\r\n    <div class=\"toplamlar\">\r\n     <table class=\"toplam\">\r\n" +
            "      <tr><td>Kalem Sayısı</td><td class=\"sag\"><xsl:value-of select=\"count(cac:DespatchLine)\"/></td></tr>\r\n" +
            "      <xsl:if test=\"normalize-space(cbc:LineCountNumeric)\"><tr><td>Satır Sayısı (belgede)</td><td class=\"sag\"><xsl:value-of select=\"cbc:LineCountNumeric\"/></td></tr></xsl:if>\r\n" +
            "      <xsl:if test=\"count(cac:DespatchLine) &gt; 0 and string(number(sum(cac:DespatchLine/cbc:DeliveredQuantity))) != 'NaN'\"><tr><td>Miktar Toplamı</td><td class=\"sag\"><xsl:value-of select=\"format-number(sum(cac:DespatchLine/cbc:DeliveredQuantity),'#.##0,########','tr')\"/></td></tr></xsl:if>\r\n" +
            "      <xsl:call-template name=\"st-toplam-ek\"/>\r\n     </table>\r\n    </div>\r\n   </td>\r\n  </tr></table>\r\n </xsl:if>\r\n" +
            " <xsl:if test=\"not($mo-z)\"><xsl:call-template name=\"mo-bozuk\"/></xsl:if>\r\n</xsl:template>\r\n" +
            StandardNotes(d, true);
    }

    /// <summary>
    /// Mode y strips a note's label: 7 characters for yazıyla, 6 for yalnız, otherwise 8, then one
    /// leading colon, so YALNIZ: Bin lira gives Bin lira. st-uc, st-grup and st-sayi spell numbers
    /// by three-digit groups, writing yüz and bin alone for one. st-yazi rounds to kuruş and takes
    /// the absolute value by multiplying by 1 − 2·(kn &lt; 0). For TRY, TL or no currency it writes
    /// lira and kuruş: 1234.56 gives Bin iki yüz otuz dört Türk lirası elli altı kuruş. Any other
    /// currency reads 12.05 USD as On iki virgül sıfır beş USD.
    /// </summary>
    private static string StandardCommonTemplates() => "<xsl:template match=\"*\" mode=\"y\">\r\n <xsl:variable name=\"n\" select=\"normalize-space(.)\"/>\r\n <xsl:variable name=\"f\" select=\"translate(substring($n,1,9),'ABCÇDEFGĞHIİJKLMNOÖPRSŞTUÜVYZ','abcçdefgğhıijklmnoöprsştuüvyz')\"/>\r\n" +
        " <xsl:variable name=\"l\"><xsl:choose><xsl:when test=\"starts-with($f,'yazıyla') or starts-with($f,'yaziyla')\">7</xsl:when><xsl:when test=\"starts-with($f,'yalnız') or starts-with($f,'yalniz')\">6</xsl:when><xsl:otherwise>8</xsl:otherwise></xsl:choose></xsl:variable>\r\n" +
        " <xsl:variable name=\"r\" select=\"normalize-space(substring($n,$l + 1))\"/>\r\n" +
        " <xsl:choose><xsl:when test=\"starts-with($r,':')\"><xsl:value-of select=\"normalize-space(substring($r,2))\"/></xsl:when><xsl:otherwise><xsl:value-of select=\"$r\"/></xsl:otherwise></xsl:choose>\r\n" +
        "</xsl:template>\r\n" +
        "<xsl:variable name=\"st-bir\" select=\"'|1 bir|2 iki|3 üç|4 dört|5 beş|6 altı|7 yedi|8 sekiz|9 dokuz|'\"/>\r\n" +
        "<xsl:variable name=\"st-on\" select=\"'|1 on|2 yirmi|3 otuz|4 kırk|5 elli|6 altmış|7 yetmiş|8 seksen|9 doksan|'\"/>\r\n" +
        "<xsl:template name=\"st-uc\">\r\n <xsl:param name=\"n\"/>\r\n <xsl:variable name=\"y\" select=\"floor($n div 100)\"/>\r\n <xsl:variable name=\"o\" select=\"floor(($n mod 100) div 10)\"/>\r\n <xsl:variable name=\"b\" select=\"$n mod 10\"/>\r\n" +
        " <xsl:if test=\"$y &gt; 0\"><xsl:if test=\"$y &gt; 1\"><xsl:value-of select=\"substring-before(substring-after($st-bir,concat('|',$y,' ')),'|')\"/><xsl:text> </xsl:text></xsl:if><xsl:text>yüz </xsl:text></xsl:if>\r\n" +
        " <xsl:if test=\"$o &gt; 0\"><xsl:value-of select=\"substring-before(substring-after($st-on,concat('|',$o,' ')),'|')\"/><xsl:text> </xsl:text></xsl:if>\r\n <xsl:if test=\"$b &gt; 0\"><xsl:value-of select=\"substring-before(substring-after($st-bir,concat('|',$b,' ')),'|')\"/><xsl:text> </xsl:text></xsl:if>\r\n" +
        "</xsl:template>\r\n" +
        "<xsl:template name=\"st-grup\">\r\n <xsl:param name=\"n\"/>\r\n <xsl:param name=\"ad\"/>\r\n" +
        " <xsl:if test=\"$n &gt; 0\">\r\n  <xsl:choose>\r\n   <xsl:when test=\"$n = 1 and $ad = 'bin'\"><xsl:text>bin </xsl:text></xsl:when>\r\n" +
        "   <xsl:otherwise><xsl:call-template name=\"st-uc\"><xsl:with-param name=\"n\" select=\"$n\"/></xsl:call-template><xsl:value-of select=\"$ad\"/><xsl:text> </xsl:text></xsl:otherwise>\r\n  </xsl:choose>\r\n </xsl:if>\r\n</xsl:template>\r\n" +
        "<xsl:template name=\"st-sayi\">\r\n <xsl:param name=\"n\"/>\r\n <xsl:choose>\r\n  <xsl:when test=\"$n = 0\"><xsl:text>sıfır </xsl:text></xsl:when>\r\n  <xsl:otherwise>\r\n" +
        "   <xsl:call-template name=\"st-grup\"><xsl:with-param name=\"n\" select=\"floor($n div 1000000000000) mod 1000\"/><xsl:with-param name=\"ad\" select=\"'trilyon'\"/></xsl:call-template>\r\n" +
        "   <xsl:call-template name=\"st-grup\"><xsl:with-param name=\"n\" select=\"floor($n div 1000000000) mod 1000\"/><xsl:with-param name=\"ad\" select=\"'milyar'\"/></xsl:call-template>\r\n" +
        "   <xsl:call-template name=\"st-grup\"><xsl:with-param name=\"n\" select=\"floor($n div 1000000) mod 1000\"/><xsl:with-param name=\"ad\" select=\"'milyon'\"/></xsl:call-template>\r\n" +
        "   <xsl:call-template name=\"st-grup\"><xsl:with-param name=\"n\" select=\"floor($n div 1000) mod 1000\"/><xsl:with-param name=\"ad\" select=\"'bin'\"/></xsl:call-template>\r\n" +
        "   <xsl:call-template name=\"st-grup\"><xsl:with-param name=\"n\" select=\"$n mod 1000\"/><xsl:with-param name=\"ad\" select=\"''\"/></xsl:call-template>\r\n  </xsl:otherwise>\r\n </xsl:choose>\r\n</xsl:template>\r\n" +
        "<xsl:template name=\"st-yazi\">\r\n <xsl:param name=\"tutar\"/>\r\n <xsl:param name=\"pb\"/>\r\n" +
        " <xsl:variable name=\"pk\" select=\"string($pb)\"/>\r\n <xsl:variable name=\"kn\" select=\"round(number($tutar) * 100)\"/>\r\n" +
        " <xsl:variable name=\"k\" select=\"$kn * (1 - 2 * ($kn &lt; 0))\"/>\r\n <xsl:variable name=\"lira\" select=\"floor($k div 100)\"/>\r\n <xsl:variable name=\"kurus\" select=\"$k mod 100\"/>\r\n" +
        " <xsl:variable name=\"metin\">\r\n  <xsl:if test=\"$lira &lt; 1000000000000000\">\r\n" +
        "   <xsl:if test=\"$kn &lt; 0\"><xsl:text>eksi </xsl:text></xsl:if>\r\n   <xsl:choose>\r\n    <xsl:when test=\"$pk = 'TRY' or $pk = 'TL' or $pk = ''\">\r\n" +
        "     <xsl:if test=\"$lira &gt; 0 or $kurus = 0\"><xsl:call-template name=\"st-sayi\"><xsl:with-param name=\"n\" select=\"$lira\"/></xsl:call-template><xsl:text>Türk lirası </xsl:text></xsl:if>\r\n" +
        "     <xsl:if test=\"$kurus &gt; 0\"><xsl:call-template name=\"st-sayi\"><xsl:with-param name=\"n\" select=\"$kurus\"/></xsl:call-template><xsl:text>kuruş</xsl:text></xsl:if>\r\n    </xsl:when>\r\n" +
        "    <xsl:otherwise>\r\n     <xsl:call-template name=\"st-sayi\"><xsl:with-param name=\"n\" select=\"$lira\"/></xsl:call-template>\r\n" +
        "     <xsl:if test=\"$kurus &gt; 0\"><xsl:text>virgül </xsl:text><xsl:if test=\"$kurus &lt; 10\"><xsl:text>sıfır </xsl:text></xsl:if><xsl:call-template name=\"st-sayi\"><xsl:with-param name=\"n\" select=\"$kurus\"/></xsl:call-template></xsl:if>\r\n" +
        "     <xsl:value-of select=\"$pk\"/>\r\n    </xsl:otherwise>\r\n   </xsl:choose>\r\n  </xsl:if>\r\n </xsl:variable>\r\n" +
        " <xsl:variable name=\"s\" select=\"normalize-space($metin)\"/>\r\n" +
        " <xsl:value-of select=\"concat(translate(substring($s,1,1),'abcçdefgğhıijklmnoöprsştuüvyz','ABCÇDEFGĞHIİJKLMNOÖPRSŞTUÜVYZ'),substring($s,2))\"/>\r\n</xsl:template>\r\n";

    /// <summary>The CSS font stack for the template's font.</summary>
    private static string FontStack(TemplateDefinition d) => FontStackFor(d.Font);

    /// <summary>The CSS font stack, with fallbacks, for each template font; unknown fonts get the default sans stack.</summary>
    public static string FontStackFor(TemplateFont font) => font switch
    {
        TemplateFont.Sans => "Arial,Helvetica,sans-serif",
        TemplateFont.Serif => "Georgia,'Times New Roman',serif",
        TemplateFont.Tahoma => "Tahoma,Verdana,sans-serif",
        TemplateFont.Arial => "Arial,Helvetica,'Liberation Sans',sans-serif",
        TemplateFont.Calibri => "Calibri,Carlito,'Segoe UI',Arial,sans-serif",
        TemplateFont.SegoeUI => "'Segoe UI',Selawik,Tahoma,Arial,sans-serif",
        TemplateFont.Verdana => "Verdana,'DejaVu Sans',Geneva,sans-serif",
        TemplateFont.TrebuchetMS => "'Trebuchet MS','Lucida Grande','Lucida Sans Unicode',Tahoma,sans-serif",
        TemplateFont.Georgia => "Georgia,'Liberation Serif','Times New Roman',serif",
        TemplateFont.TimesNewRoman => "'Times New Roman',Times,'Liberation Serif',serif",
        TemplateFont.Cambria => "Cambria,Caladea,Georgia,'Times New Roman',serif",
        TemplateFont.Garamond => "Garamond,'EB Garamond','Cormorant Garamond',Georgia,'Times New Roman',serif",
        TemplateFont.CourierNew => "'Courier New',Courier,'Liberation Mono',monospace",
        TemplateFont.Consolas => "Consolas,'Cascadia Mono','Courier New',monospace",
        _ => "'Segoe UI',Tahoma,Arial,sans-serif",
    };

    // The page stylesheet: colors derive from the accent, and sizes scale with the font size,
    // line spacing and page fit.
    internal static string StandardCssFor(TemplateDefinition d) => StandardCss(d);

    /// <summary>
    /// Builds the page CSS from the definition: colors come from the accent, font sizes go through
    /// F, vertical paddings through V and fixed boxes through Z. Every rule line ends in \r\n,
    /// which is replaced by \n on return.
    /// </summary>
    private static string StandardCss(TemplateDefinition d)
    {
        // Upper-cased so every color the CSS writes uses one form; the hex parse reads either
        // case.
        string accent = d.AccentColor.ToUpperInvariant();
        // Text color on accent fills, used for table headers and the payable row.
        string onAccent = OnAccent(accent);
        // Accent shade used for headings and labels on white.
        string onWhite = ReadableOnWhite(accent);
        // Page-fit zoom; at exactly 1.0 no zoom rule is emitted.
        double zoom = TemplateScales.Zoom(d.PageFit);
        // Scale for font sizes, derived from the effective font size.
        double fontFactor = TemplateScales.FontFactor(TemplateScales.EffectiveFontSize(d));
        var spacing = TemplateScales.EffectiveLineSpacing(d);
        // Scale for vertical paddings, derived from the effective line spacing.
        double padFactor = TemplateScales.PaddingFactor(spacing);
        // Scales font sizes: with a factor of 1.2, F(10) yields 12px.
        string F(double px) => Px(px * fontFactor);
        // Vertical paddings scale with line spacing, while horizontal paddings in the rules stay
        // fixed.
        string V(double px) => Px(px * padFactor);
        // Fixed-size boxes are divided by the zoom so that they keep their size on the page.
        string Z(double px) => Px(px / zoom);
        // Unitless line height with at most two decimals in invariant culture, so 1.35 stays 1.35
        // and 1.50 prints as 1.5.
        string height = TemplateScales.LineHeight(spacing).ToString("0.##", CultureInfo.InvariantCulture);
        // Empty at zoom 1.0. Otherwise every direct child of .sayfa except links is zoomed, which
        // is why Z divides fixed sizes by the same zoom: at 0.9, Z(150) is 166.67px and renders at
        // 150px.
        string zoomScope = zoom == 1.0 ? ""
            // The page content scales by the page-fit zoom.
            : ".sayfa>*:not(a){zoom:" + zoom.ToString("0.##", CultureInfo.InvariantCulture) + "}\n";

        // Rules are concatenated in cascade order, so a later rule for the same selector, such as
        // the second .bilgi td:first-child, adds to the earlier one. zoomScope comes last.
        return ($"*{{box-sizing:border-box}}\r\n" +
            $"body{{margin:0;background:#e9edf2;color:#1f2933;font-family:{FontStack(d)};font-size:{F(10)};line-height:{height};-webkit-print-color-adjust:exact;print-color-adjust:exact}}\r\n" +
            // Long unbroken tokens wrap instead of overflowing the page.
            $".sayfa{{overflow-wrap:anywhere;position:relative;width:210mm;min-height:297mm;margin:12px auto;background:#fff;padding:30px 34px 90px;border-top:4px solid {accent}}}\r\n" +
            $"@page{{size:A4;margin:7mm 0}}\r\n" +
            $"@media print{{body{{background:#fff}}.sayfa{{margin:0;width:auto;min-height:281mm;padding:12px 34px 72px}} }}\r\n" +
            $"table{{border-collapse:collapse;width:100%}}\r\n" +
            $"td,th{{vertical-align:top;padding:0;text-align:left}}\r\n" +
            $"p{{margin:2px 0}}\r\n" +
            $".sag{{text-align:right}}\r\n" +
            $".orta{{text-align:center}}\r\n" +
            $".no{{width:36px;text-align:center}}\r\n" +
            $".kucuk{{font-size:0.85em;color:#5b6676}}\r\n" +
            $".kucuk:empty{{display:none}}\r\n" +
            $".mono{{font-family:Consolas,'Courier New',monospace}}\r\n" +
            $".st-ust{{table-layout:fixed}}\r\n" +
            $".st-sol{{padding-right:16px}}\r\n" +
            $".st-orta{{width:{Z(182)};text-align:center}}\r\n" +
            $".st-sag{{padding-left:16px;text-align:right}}\r\n" +
            $".kutu,.bilgi,.toplamlar,.yazi-ile,.notlar.yazida{{border:1px solid {accent};border-left-width:3px;border-radius:5px 24px}}\r\n" +
            $".kutu{{background:#fff;text-align:left}}\r\n" +
            $".kutu .baslik{{color:{onWhite};font-weight:700;font-size:{F(9)};letter-spacing:.1em;padding:6px 0 4px;text-transform:uppercase;border-bottom:1.5px solid {accent};margin:0 10px}}\r\n" +
            $".kutu .govde{{padding:8px 16px 10px 12px}}\r\n" +
            $".kutu.alici{{margin-top:12px}}\r\n" +
            $".firma-ad{{font-size:{F(12)};font-weight:700;margin-bottom:3px}}\r\n" +
            $".st-logo{{height:{Z(64)};text-align:center}}\r\n" +
            $".st-logo img{{max-width:{Z(182)};max-height:{Z(64)}}}\r\n" +
            $".gib{{margin-top:8px;text-align:center}}\r\n" +
            $".gib img{{width:{Z(86)};height:{Z(86)}}}\r\n" +
            $".belge-turu{{margin-top:4px;font-size:{F(14)};font-weight:700;color:{onWhite};letter-spacing:.02em;text-align:center}}\r\n" +
            $".st-kase{{margin-top:8px;height:{Z(78)};width:{Z(182)};text-align:center}}\r\n" +
            $".st-kase img{{max-width:{Z(182)};max-height:{Z(78)}}}\r\n" +
            $".st-qr{{text-align:right}}\r\n" +
            // The QR code area, filled by the embedded qrcode.js.
            $".karekod-alan{{display:inline-block;width:{Z(150)};min-height:{Z(150)};text-align:center}}\r\n" +
            $"#mo-karekod img,#mo-karekod canvas{{display:block;width:{Z(150)};height:{Z(150)};image-rendering:pixelated}}\r\n" +
            $".karekod-not{{border:1px dashed #9ca3af;width:{Z(150)};height:{Z(150)};padding-top:{Z(52)};font-size:{F(10)};color:#5b6676;text-align:center}}\r\n" +
            $".bilgi{{border-collapse:separate;border-spacing:0;width:100%;margin-top:12px;text-align:left}}\r\n" +
            $".bilgi td{{padding:{V(2.5)} 8px;overflow-wrap:anywhere}}\r\n" +
            $".bilgi tr:first-child td{{padding-top:{V(6)}}}\r\n" +
            $".bilgi tr:last-child td{{padding-bottom:{V(6)}}}\r\n" +
            $".bilgi td:first-child{{padding-left:12px}}\r\n" +
            $".bilgi td:last-child{{padding-right:14px}}\r\n" +
            $".bilgi td:first-child{{font-weight:600;color:{onWhite};width:44%}}\r\n" +
            $".ettn{{margin:10px 0;font-size:{F(9.5)};color:#5b6676}}\r\n" +
            $".ettn .mono{{color:#1f2933}}\r\n" +
            $".blok{{margin-top:14px;break-inside:avoid;page-break-inside:avoid}}\r\n" +
            $".blok .bilgi{{margin-top:4px}}\r\n" +
            $".ara-baslik{{font-size:{F(9)};font-weight:700;letter-spacing:.1em;color:{onWhite};text-transform:uppercase;margin:0 0 4px}}\r\n" +
            $".satirlar,.banka{{margin-top:0}}\r\n" +
            // Rows don't split across pages; the header row repeats on each page.
            $".satirlar thead{{display:table-header-group}}\r\n" +
            $".satirlar tr,.banka tr{{break-inside:avoid;page-break-inside:avoid}}\r\n" +
            $".banka thead{{display:table-header-group}}\r\n" +
            $".satirlar th,.banka th{{background:{accent};color:{onAccent};font-weight:700;padding:{V(5)} 7px;font-size:{F(9.5)}}}\r\n" +
            $".satirlar td.sag{{white-space:nowrap}}\r\n" +
            $".blok + .satirlar{{margin-top:14px}}\r\n" +
            $".satirlar td,.banka td{{padding:{V(3.5)} 7px;border-bottom:1px solid #d9dee5}}\r\n" +
            $".banka td.mono{{letter-spacing:.02em}}\r\n" +
            // The summary block stays on one page.
            $".st-alt{{margin-top:14px;break-inside:avoid;page-break-inside:avoid}}\r\n" +
            $".st-yazi{{padding-right:22px}}\r\n" +
            $".st-top{{width:300px}}\r\n" +
            $".yazi-ile,.notlar.yazida{{padding:8px 16px 8px 12px}}\r\n" +
            $".notlar.yazida{{margin-top:10px}}\r\n" +
            $".notlar{{margin-top:12px;break-inside:avoid;page-break-inside:avoid}}\r\n" +
            $".tutar-yazi{{font-size:{F(11)};font-weight:600}}\r\n" +
            $".ek{{display:inline-block;margin-right:12px}}\r\n" +
            $".vatoff{{margin-top:6px;font-weight:700;letter-spacing:.04em}}\r\n" +
            $".yazi-ile .kucuk{{margin-top:3px}}\r\n" +
            // The template's fixed note is set in italics.
            $".sablon-notu{{font-style:italic}}\r\n" +
            $".toplamlar{{overflow:hidden}}\r\n" +
            $".toplam td{{padding:{V(3.5)} 10px {V(3.5)} 12px}}\r\n" +
            $".toplam td:first-child{{padding-left:16px}}\r\n" +
            $".toplam td:last-child{{padding-right:16px}}\r\n" +
            $".toplam tr:first-child td{{padding-top:{V(8)}}}\r\n" +
            $".toplamlar>.toplam:last-child tr:last-child td{{padding-bottom:{V(9)}}}\r\n" +
            $".toplam td.ayrac{{border-bottom:1px solid #d9dee5}}\r\n" +
            $".odenecek{{background:{accent};color:{onAccent}}}\r\n" +
            $".odenecek td{{padding:{V(7)} 10px;font-size:{F(13)};font-weight:800}}\r\n" +
            $".ibare{{margin-top:10px;text-align:center;color:#5b6676;font-size:{F(9.5)}}}\r\n" +
            // The page-fit zoom, when it is not 100%.
            zoomScope).Replace("\r\n", "\n", StringComparison.Ordinal);
    }

    /// <summary>
    /// Rounds to two decimals and drops trailing zeros in invariant culture, so the decimal point
    /// is always a dot: 12.0 gives 12px and 166.666… gives 166.67px.
    /// </summary>
    private static string Px(double value) => Math.Round(value, 2).ToString("0.##", CultureInfo.InvariantCulture) + "px";

    /// <summary>
    /// Writes each code table as a top-level variable named st-t- plus the table name. Lookups read
    /// the value that follows |code= up to the next pipe.
    /// </summary>
    private static string StandardTableVariables(bool despatch)
    {
        var sb = new StringBuilder();

        // One code table as a '|code=name|' lookup variable.
        void Add(string name, string table) =>
            sb.Append($"<xsl:variable name=\"st-t-{name}\">{X(table)}</xsl:variable>\n");

        // Scenario names, looked up by profile ID through st-kodlu. IHRACAT finds |IHRACAT= and
        // prints IHRACAT · İhracat Faturası, while an unknown profile prints its code alone.
        Add("senaryo", "|TEMELFATURA=Temel Fatura" +
            "|TICARIFATURA=Ticari Fatura" +
            "|YOLCUBERABERFATURA=Yolcu Beraber Eşya Faturası" +
            "|EARSIVFATURA=e-Arşiv Fatura" +
            "|IHRACAT=İhracat Faturası" +
            "|OZELFATURA=Özel Fatura" +
            "|KAMU=Kamu Faturası" +
            "|HKS=Hal Kayıt Sistemi Faturası" +
            "|STDKODFATURA=Standart Kod Faturası" +
            "|ENERJI=Elektrikli Araç Faturası" +
            "|ILAC_TIBBICIHAZ=İlaç ve Tıbbi Cihaz Faturası" +
            "|YATIRIMTESVIK=Yatırım Teşvik Faturası" +
            "|IDIS=İnşaat Demiri İzleme Faturası" +
            "|TEMELIRSALIYE=Temel İrsaliye" +
            "|HKSIRSALIYE=Hal Kayıt Sistemi İrsaliyesi" +
            "|IDISIRSALIYE=İnşaat Demiri İzleme İrsaliyesi|");
        // Type codes for both the invoice and the despatch type rows. A lookup needs the exact
        // code because a pipe and an equals sign enclose it, so SARJ does not match SARJANLIK.
        Add("tip", "|SATIS=Satış" +
            "|IADE=İade" +
            "|TEVKIFAT=Tevkifat" +
            "|TEVKIFATIADE=Tevkifat İade" +
            "|ISTISNA=İstisna" +
            "|OZELMATRAH=Özel Matrah" +
            "|IHRACKAYITLI=İhraç Kayıtlı" +
            "|SGK=SGK" +
            "|KOMISYONCU=Komisyoncu" +
            "|KONAKLAMAVERGISI=Konaklama Vergisi" +
            "|SARJANLIK=Şarj (anlık)" +
            "|SARJ=Şarj (haftalık)" +
            "|TEKNOLOJIDESTEK=Teknoloji Desteği" +
            "|YTBSATIS=Yatırım Teşvik Satış" +
            "|YTBISTISNA=Yatırım Teşvik İstisna" +
            "|YTBIADE=Yatırım Teşvik İade" +
            "|YTBTEVKIFAT=Yatırım Teşvik Tevkifat" +
            "|YTBTEVKIFATIADE=Yatırım Teşvik Tevkifat İade" +
            "|HKSSATIS=HKS Satış" +
            "|HKSKOMISYONCU=HKS Komisyoncu" +
            "|SEVK=Sevk" +
            "|MATBUDAN=Matbudan|");
        // Identifier scheme names for kimlik-adi, additional item identifications and document
        // references. kimlik-adi spells VKN, TCKN, MERSISNO and TICARETSICILNO itself before it
        // consults this table, and through st-ad a scheme missing here prints as its code.
        Add("kimlik", "|VKN=Vergi Kimlik Numarası" +
            "|TCKN=TC Kimlik Numarası" +
            "|HIZMETNO=Hizmet No" +
            "|MUSTERINO=Müşteri No" +
            "|TESISATNO=Tesisat No" +
            "|TELEFONNO=Telefon No" +
            "|DISTRIBUTORNO=Distribütör No" +
            "|TICARETSICILNO=Ticaret Sicil No" +
            "|TAPDKNO=TAPDK No" +
            "|BAYINO=Bayi No" +
            "|ABONENO=Abone No" +
            "|SAYACNO=Sayaç No" +
            "|EPDKNO=EPDK No" +
            "|SUBENO=Şube No" +
            "|PASAPORTNO=Pasaport No" +
            "|URETICINO=Üretici No" +
            "|CIFTCINO=Çiftçi No" +
            "|IMALATCINO=İmalatçı No" +
            "|DOSYANO=Dosya No" +
            "|HASTANO=Hasta No" +
            "|MERSISNO=Mersis No" +
            "|ARACIKURUMVKN=Yolcu Beraber Eşya Aracı Kurum VKN" +
            "|ARACIKURUMETIKET=Yolcu Beraber Eşya Aracı Kurum Etiketi" +
            "|GTB_REFNO=GTB Belge Referans No" +
            "|GCB_TESCILNO=Gümrük Çıkış Belgesi Tescil No" +
            "|GTB_FIILI_IHRACAT_TARIHI=Gümrük Fiili İhracat Tarihi" +
            "|ARACKIMLIKNO=Elektrikli Araç Kimlik Numarası" +
            "|PLAKA=Araç Plakası" +
            "|SEVKIYATNO=İnşaat Demiri İzleme Sistemi Sevkiyat Numarası" +
            "|PARTYTYPE=Taraf türü" +
            "|YTBNO=Yatırım Teşvik No" +
            "|SATICIDIBSATIRKOD=Satıcı Satır Kodu" +
            "|ALICIDIBSATIRKOD=Alıcı Satır Kodu" +
            "|ETIKETNO=Etiket No" +
            "|PROTOCOLNO=Protokol No" +
            "|ESURaporID=ESU Rapor No" +
            "|SERINO=Seri No" +
            "|LOTNO=Lot No" +
            "|URETICIKODU=Üretici Kodu" +
            "|KARSIBELGENO=Karşı Belge No" +
            "|KUNYENO=Künye No" +
            "|MALSAHIBIVKNTCKN=Mal Sahibi VKN/TCKN" +
            "|MALSAHIBIADSOYADUNVAN=Mal Sahibi Ad/Soyad/Unvan" +
            "|DORSEPLAKA=Dorse Plakası" +
            "|ILAC=İlaç Seri No" +
            "|TIBBICIHAZ=Tıbbi Cihaz Seri No" +
            "|TELEFON=IMEI" +
            "|TABLET_PC=Tablet" +
            "|DIGER=Diğer" +
            "|INCOTERMS=Teslim Şartı|");
        // Country names, used for the nationality of export or tax-free buyers; st-ad prints the
        // code itself for a code not listed.
        Add("ulke", "|AF=Afganistan" +
            "|DE=Almanya" +
            "|AD=Andorra" +
            "|AO=Angola" +
            "|AG=Antigua ve Barbuda" +
            "|AR=Arjantin" +
            "|AL=Arnavutluk" +
            "|AW=Aruba" +
            "|AU=Avustralya" +
            "|AT=Avusturya" +
            "|AZ=Azerbaycan" +
            "|BS=Bahamalar" +
            "|BH=Bahreyn" +
            "|BD=Bangladeş" +
            "|BB=Barbados" +
            "|EH=Batı Sahra (MA)" +
            "|BE=Belçika" +
            "|BZ=Belize" +
            "|BJ=Benin" +
            "|BM=Bermuda" +
            "|BY=Beyaz Rusya" +
            "|BT=Bhutan" +
            "|AE=Birleşik Arap Emirlikleri" +
            "|US=Birleşik Devletler" +
            "|GB=Birleşik Krallık" +
            "|BO=Bolivya" +
            "|BA=Bosna-Hersek" +
            "|BW=Botsvana" +
            "|BR=Brezilya" +
            "|BN=Bruney" +
            "|BG=Bulgaristan" +
            "|BF=Burkina Faso" +
            "|BI=Burundi" +
            "|TD=Çad" +
            "|KY=Cayman Adaları" +
            "|GI=Cebelitarık (GB)" +
            "|CZ=Çek Cumhuriyeti" +
            "|DZ=Cezayir" +
            "|DJ=Cibuti" +
            "|CN=Çin" +
            "|DK=Danimarka" +
            "|CD=Demokratik Kongo Cumhuriyeti" +
            "|TL=Doğu Timor" +
            "|DO=Dominik Cumhuriyeti" +
            "|DM=Dominika" +
            "|EC=Ekvador" +
            "|GQ=Ekvator Ginesi" +
            "|SV=El Salvador" +
            "|ID=Endonezya" +
            "|ER=Eritre" +
            "|AM=Ermenistan" +
            "|MF=Ermiş Martin (FR)" +
            "|EE=Estonya" +
            "|ET=Etiyopya" +
            "|FK=Falkland Adaları" +
            "|FO=Faroe Adaları (DK)" +
            "|MA=Fas" +
            "|FJ=Fiji" +
            "|CI=Fildişi Sahili" +
            "|PH=Filipinler" +
            "|FI=Finlandiya" +
            "|FR=Fransa" +
            "|GF=Fransız Guyanası (FR)" +
            "|PF=Fransız Polinezyası (FR)" +
            "|GA=Gabon" +
            "|GM=Gambiya" +
            "|GH=Gana" +
            "|GN=Gine" +
            "|GW=Gine Bissau" +
            "|GD=Grenada" +
            "|GL=Grönland (DK)" +
            "|GP=Guadeloupe (FR)" +
            "|GT=Guatemala" +
            "|GG=Guernsey (GB)" +
            "|ZA=Güney Afrika" +
            "|KR=Güney Kore" +
            "|GE=Gürcistan" +
            "|GY=Guyana" +
            "|HT=Haiti" +
            "|IN=Hindistan" +
            "|HR=Hırvatistan" +
            "|NL=Hollanda" +
            "|HN=Honduras" +
            "|HK=Hong Kong (CN)" +
            "|VG=İngiliz Virjin Adaları" +
            "|IQ=Irak" +
            "|IR=İran" +
            "|IE=İrlanda" +
            "|ES=İspanya" +
            "|IL=İsrail" +
            "|SE=İsveç" +
            "|CH=İsviçre" +
            "|IT=İtalya" +
            "|IS=İzlanda" +
            "|JM=Jamaika" +
            "|JP=Japonya" +
            "|JE=Jersey (GB)" +
            "|KH=Kamboçya" +
            "|CM=Kamerun" +
            "|CA=Kanada" +
            "|ME=Karadağ" +
            "|QA=Katar" +
            "|KZ=Kazakistan" +
            "|KE=Kenya" +
            "|CY=Kıbrıs" +
            "|KG=Kırgızistan" +
            "|KI=Kiribati" +
            "|CO=Kolombiya" +
            "|KM=Komorlar" +
            "|CG=Kongo Cumhuriyeti" +
            "|KV=Kosova (RS)" +
            "|CR=Kosta Rika" +
            "|CU=Küba" +
            "|KW=Kuveyt" +
            "|KP=Kuzey Kore" +
            "|LA=Laos" +
            "|LS=Lesoto" +
            "|LV=Letonya" +
            "|LR=Liberya" +
            "|LY=Libya" +
            "|LI=Lihtenştayn" +
            "|LT=Litvanya" +
            "|LB=Lübnan" +
            "|LU=Lüksemburg" +
            "|HU=Macaristan" +
            "|MG=Madagaskar" +
            "|MO=Makao (CN)" +
            "|MK=Makedonya" +
            "|MW=Malavi" +
            "|MV=Maldivler" +
            "|MY=Malezya" +
            "|ML=Mali" +
            "|MT=Malta" +
            "|IM=Man Adası (GB)" +
            "|MH=Marshall Adaları" +
            "|MQ=Martinique (FR)" +
            "|MU=Mauritius" +
            "|YT=Mayotte (FR)" +
            "|MX=Meksika" +
            "|FM=Mikronezya" +
            "|EG=Mısır" +
            "|MN=Moğolistan" +
            "|MD=Moldova" +
            "|MC=Monako" +
            "|MR=Moritanya" +
            "|MZ=Mozambik" +
            "|MM=Myanmar" +
            "|NA=Namibya" +
            "|NR=Nauru" +
            "|NP=Nepal" +
            "|NE=Nijer" +
            "|NG=Nijerya" +
            "|NI=Nikaragua" +
            "|NO=Norveç" +
            "|CF=Orta Afrika Cumhuriyeti" +
            "|UZ=Özbekistan" +
            "|PK=Pakistan" +
            "|PW=Palau" +
            "|PA=Panama" +
            "|PG=Papua Yeni Gine" +
            "|PY=Paraguay" +
            "|PE=Peru" +
            "|PL=Polonya" +
            "|PT=Portekiz" +
            "|PR=Porto Riko (US)" +
            "|RE=Réunion (FR)" +
            "|RO=Romanya" +
            "|RW=Ruanda" +
            "|RU=Rusya" +
            "|BL=Saint Barthélemy (FR)" +
            "|KN=Saint Kitts ve Nevis" +
            "|LC=Saint Lucia" +
            "|PM=Saint Pierre ve Miquelon (FR)" +
            "|VC=Saint Vincent ve Grenadinler" +
            "|WS=Samoa" +
            "|SM=San Marino" +
            "|ST=São Tomé ve Príncipe" +
            "|SN=Senegal" +
            "|SC=Seyşeller" +
            "|SL=Sierra Leone" +
            "|CL=Şili" +
            "|SG=Singapur" +
            "|RS=Sırbistan" +
            "|SK=Slovakya Cumhuriyeti" +
            "|SI=Slovenya" +
            "|SB=Solomon Adaları" +
            "|SO=Somali" +
            "|SS=South Sudan" +
            "|SJ=Spitsbergen (NO)" +
            "|LK=Sri Lanka" +
            "|SD=Sudan" +
            "|SR=Surinam" +
            "|SY=Suriye" +
            "|SA=Suudi Arabistan" +
            "|SZ=Svaziland" +
            "|TJ=Tacikistan" +
            "|TZ=Tanzanya" +
            "|TH=Tayland" +
            "|TW=Tayvan" +
            "|TG=Togo" +
            "|TO=Tonga" +
            "|TT=Trinidad ve Tobago" +
            "|TN=Tunus" +
            "|TR=Türkiye" +
            "|TM=Türkmenistan" +
            "|TC=Turks ve Caicos" +
            "|TV=Tuvalu" +
            "|UG=Uganda" +
            "|UA=Ukrayna" +
            "|OM=Umman" +
            "|JO=Ürdün" +
            "|UY=Uruguay" +
            "|VU=Vanuatu" +
            "|VA=Vatikan" +
            "|VE=Venezuela" +
            "|VN=Vietnam" +
            "|WF=Wallis ve Futuna (FR)" +
            "|YE=Yemen" +
            "|NC=Yeni Kaledonya (FR)" +
            "|NZ=Yeni Zelanda" +
            "|CV=Yeşil Burun Adaları" +
            "|GR=Yunanistan" +
            "|ZM=Zambiya" +
            "|ZW=Zimbabve|");
        // Unit names for quantities. Two codes share the name Adet, and an unlisted code prints as
        // it stands.
        Add("birim", "|TNE=Ton" +
            "|BX=Kutu" +
            "|LTR=Lt" +
            "|C62=Adet" +
            "|KGM=Kg" +
            "|KJO=kJ" +
            "|GRM=g" +
            "|MGM=mg" +
            "|NT=Net Ton" +
            "|GT=Gross Ton" +
            "|MTR=m" +
            "|MMT=mm" +
            "|KTM=km" +
            "|MLT=ml" +
            "|MMQ=mm3" +
            "|CLT=cl" +
            "|CMK=cm2" +
            "|CMQ=cm3" +
            "|CMT=cm" +
            "|DMK=dm2" +
            "|MTK=m²" +
            "|MTQ=m³" +
            "|DAY=Gün" +
            "|MON=Ay" +
            "|PA=Paket" +
            "|KWH=kWh" +
            "|MWH=MWH" +
            "|ANN=Yıl" +
            "|HUR=Saat" +
            "|D61=Dakika" +
            "|D62=Saniye" +
            "|CCT=Ton baş.taşıma kap." +
            "|D30=Brüt kalori" +
            "|D40=1000 lt" +
            "|LPA=saf alkol lt" +
            "|B32=kg.m2" +
            "|NCL=hücre adet" +
            "|PR=Çift" +
            "|R9=1000 m3" +
            "|SET=Set" +
            "|T3=1000 adet" +
            "|Q37=SCM" +
            "|Q39=NCM" +
            "|J39=mmBTU" +
            "|G52=CM3" +
            "|DZN=Düzine" +
            "|CT=Karat" +
            "|LM=Metre Tül" +
            "|AMVT=Asgari Maktu Vergi Tutarı (ÖTV)" +
            "|HAGR=Has Ağırlık" +
            "|NIU=Adet|");
        // Tables that only invoice templates read. Despatch sheets reference only the scenario,
        // type, identifier, country and unit tables above.
        if (!despatch)
        {
            // Tax names for st-vergi-adi. When a code is missing here, that template falls back to
            // the scheme name, then to the code, then to the word Vergi.
            Add("vergi", "|0003=Gelir Vergisi Stopajı" +
                "|0011=Kurumlar Vergisi Stopajı" +
                "|0015=KDV" +
                "|0021=Banka Muameleleri Vergisi" +
                "|0022=Sigorta Muameleleri Vergisi" +
                "|0061=KKDF Kesintisi" +
                "|0071=ÖTV (1. Liste)" +
                "|0073=ÖTV (3. Liste)" +
                "|0074=ÖTV (4. Liste)" +
                "|0075=ÖTV (3A Liste)" +
                "|0076=ÖTV (3B Liste)" +
                "|0077=ÖTV (3C Liste)" +
                "|1047=Damga Vergisi" +
                "|1048=Damga Vergisi (5035 s. K.)" +
                "|4071=Elektrik ve Havagazı Tüketim Vergisi" +
                "|4080=Özel İletişim Vergisi" +
                "|4081=Özel İletişim Vergisi (5035 s. K.)" +
                "|4171=Petrol ve Doğalgaz ÖTV Tevkifatı" +
                "|8001=Borsa Tescil Ücreti" +
                "|8002=Enerji Fonu" +
                "|8004=TRT Payı" +
                "|0059=Konaklama Vergisi" +
                "|8005=Elektrik Tüketim Vergisi" +
                "|8006=Telsiz Kullanım Ücreti" +
                "|8007=Telsiz Ruhsat Ücreti" +
                "|8008=Çevre Temizlik Vergisi" +
                "|9015=KDV Tevkifatı" +
                "|9021=Banka Sigorta Muameleleri Vergisi (4961)" +
                "|9040=Mera Fonu" +
                "|9077=ÖTV (2. Liste)" +
                "|9944=Belediyelere Ödenen Hal Rüsumu|");
            // Withholding reasons. An entry whose value starts with # points to another code, and
            // st-kodlu follows one such hop: 801 finds #601, reads 601's text, and prints 801 ·
            // followed by that text. A value reached by the hop is printed as it stands, even if
            // it begins with #.
            Add("tevkifat", "|601=Yapım İşleri ile Bu İşlerle Birlikte İfa Edilen Mühendislik-Mimarlık ve Etüt-Proje Hizmetleri" +
                "|602=Etüt, Plan-Proje, Danışmanlık, Denetim ve Benzeri Hizmetler" +
                "|603=Makine, Teçhizat, Demirbaş ve Taşıtlara Ait Tadil, Bakım ve Onarım Hizmetleri" +
                "|604=Yemek Servis Hizmeti" +
                "|605=Organizasyon Hizmeti" +
                "|606=İşgücü Temin Hizmetleri" +
                "|607=Özel Güvenlik Hizmeti" +
                "|608=Yapı Denetim Hizmetleri" +
                "|609=Fason Olarak Yaptırılan Tekstil ve Konfeksiyon İşleri, Çanta ve Ayakkabı Dikim İşleri ve Bu İşlere Aracılık Hizmetleri" +
                "|610=Turistik Mağazalara Verilen Müşteri Bulma/ Götürme Hizmetleri" +
                "|611=Spor Kulüplerinin Yayın, Reklâm ve İsim Hakkı Gelirlerine Konu İşlemleri" +
                "|612=Temizlik Hizmeti" +
                "|613=Çevre ve Bahçe Bakım Hizmetleri" +
                "|614=Servis Taşımacılığı Hizmeti" +
                "|615=Her Türlü Baskı ve Basım Hizmetleri" +
                "|616=Diğer Hizmetler" +
                "|617=Hurda Metalden Elde Edilen Külçe Teslimleri" +
                "|618=Hurda Metalden Elde Edilenler Dışındaki Bakır, Çinko, Demir Çelik, Alüminyum ve Kurşun Külçe Teslimi" +
                "|619=Bakır, Çinko, Alüminyum ve Kurşun Ürünlerinin Teslimi" +
                "|620=İstisnadan Vazgeçenlerin Hurda ve Atık Teslimi" +
                "|621=Metal, Plastik, Lastik, Kauçuk, Kâğıt ve Cam Hurda ve Atıklardan Elde Edilen Hammadde Teslimi" +
                "|622=Pamuk, Tiftik, Yün ve Yapağı İle Ham Post ve Deri Teslimleri" +
                "|623=Ağaç ve Orman Ürünleri Teslimi" +
                "|624=Yük Taşımacılığı Hizmeti" +
                "|625=Ticari Reklam Hizmetleri" +
                "|626=Diğer Teslimler" +
                "|627=Demir-Çelik Ürünlerinin Teslimi" +
                "|801=#601" +
                "|802=#602" +
                "|803=#603" +
                "|804=#604" +
                "|805=#605" +
                "|806=#606" +
                "|807=#607" +
                "|808=#608" +
                "|809=#609" +
                "|810=#610" +
                "|811=#611" +
                "|812=#612" +
                "|813=#613" +
                "|814=#614" +
                "|815=#615" +
                "|816=#617" +
                "|817=#618" +
                "|818=#619" +
                "|819=#620" +
                "|820=#621" +
                "|821=#622" +
                "|822=#623" +
                "|823=#624" +
                "|824=#625" +
                "|825=#627|");
            // Delivery-term names, used when a DeliveryTerms ID has no scheme or has the INCOTERMS
            // scheme.
            Add("incoterms", "|CFR=Masraflar ve Navlun" +
                "|CIF=Masraflar, Sigorta ve Navlun" +
                "|CIP=Taşıma ve Sigorta Ödenmiş Olarak" +
                "|CPT=Taşıma Ödenmiş Olarak" +
                "|DAF=Sınırda Teslim" +
                "|DAP=Belirlenen Yerde Teslim" +
                "|DPU=Belirlenmiş Yerde Boşaltılmış Olarak Teslim" +
                "|DDP=Gümrük Vergileri Ödenmiş Olarak" +
                "|DDU=Gümrük Resmi Ödenmemiş Olarak Teslim" +
                "|DEQ=Rıhtımda Teslim (Gümrük Vergi ve Harçları Ödenmiş Olarak )" +
                "|DES=Gemide Teslim" +
                "|EXW=İşyerinde Teslim" +
                "|FAS=Gemi Doğrultusunda Masrafsız" +
                "|FCA=Taşıyıcıya Masrafsız" +
                "|FOB=Gemide Masrafsız|");
            // Transport mode codes for the shipment mode shown among an invoice line's delivery
            // details.
            Add("tasima", "|1=Denizyolu" +
                "|2=Demiryolu" +
                "|3=Karayolu" +
                "|4=Havayolu" +
                "|5=Posta" +
                "|6=Çok araçlı" +
                "|7=Sabit taşıma tesisleri" +
                "|8=İç su taşımacılığı|");
            // Package type names for ActualPackage entries in an invoice line's delivery details.
            Add("kap", "|BA=Varil" +
                "|BE=Bohça" +
                "|BG=Torba" +
                "|BH=Demet" +
                "|BI=Çöp kutusu" +
                "|BJ=Kova" +
                "|BK=Sepet" +
                "|BX=Kutu" +
                "|CB=Bira kasası" +
                "|CH=Sandık" +
                "|CI=Teneke kutu" +
                "|CK=Fıçı" +
                "|CN=Konteyner" +
                "|CR=Kasa" +
                "|DK=Karton kasa" +
                "|DR=Bidon" +
                "|EC=Plastik torba" +
                "|FC=Meyve kasası" +
                "|JR=Kavanoz" +
                "|LV=Liftvan" +
                "|NE=Ambalajsız" +
                "|SA=Çuval" +
                "|SU=Bavul" +
                "|TN=Teneke" +
                "|VG=Dökme gaz" +
                "|VL=Dökme sıvı" +
                "|VO=Dökme katı|");
            // Names for HKS charge reasons. st-toplam-ek looks up the whole AllowanceChargeReason,
            // so a reason that starts with HKS but is not listed prints as its raw text.
            Add("hks", "|HKSKOMISYON=Komisyon" +
                "|HKSKOMISYONKDV=Komisyon KDV" +
                "|HKSNAVLUN=Navlun" +
                "|HKSNAVLUNKDV=Navlun KDV" +
                "|HKSHAMMALIYE=Hammaliye" +
                "|HKSHAMMALIYEKDV=Hammaliye KDV" +
                "|HKSNAKLIYE=Nakliye" +
                "|HKSNAKLIYEKDV=Nakliye KDV" +
                "|HKSGVTEVKIFAT=G.V. Tevkifat" +
                "|HKSBAGKURTEVKIFAT=Bağkur Tevkifat" +
                "|HKSRUSUM=Rüsum" +
                "|HKSRUSUMKDV=Rüsum KDV" +
                "|HKSTICBORSASI=Ticaret Borsası" +
                "|HKSTICBORSASIKDV=Ticaret Borsası KDV" +
                "|HKSMILLISAVUNMAFON=Milli Savunma Fon" +
                "|HKSMSFONKDV=Milli Savunma Fon KDV" +
                "|HKSDIGERMASRAFLAR=Diğer Masraflar" +
                "|HKSDIGERKDV=Diğer KDV|");
            // Expense types, read only for YATIRIMTESVIK documents from the commodity
            // classification code.
            Add("harcama", "|01=Makine ve teçhizat teslimleri ile yazılım ve gayrimaddi hak satış ve kiralamaları" +
                "|02=İnşaat işlerine ilişkin mal teslimleri ve hizmet ifaları" +
                "|03=Arsa/Arazi satışları" +
                "|04=Diğer harcamalar|");
            // Receipt types for ÖKC information slips, keyed by DocumentDescription.
            Add("okc", "|AVANS=Avans" +
                "|YEMEK_FIS=Yemek fişi" +
                "|E-FATURA=e-Fatura" +
                "|E-FATURA_IRSALIYE=e-Fatura irsaliye" +
                "|E-ARSIV=e-Arşiv" +
                "|E-ARSIV_IRSALIYE=e-Arşiv irsaliye" +
                "|FATURA=Fatura" +
                "|OTOPARK=Otopark" +
                "|FATURA_TAHSILAT=Fatura tahsilat" +
                "|FATURA_TAHSILAT_KOMISYONLU=Fatura tahsilat (komisyonlu)|");
            // Exemption and special-base reasons for st-kodlu, used when the document gives a code
            // without a reason text. The values pass through X, so the quotes and apostrophes in
            // some entries reach the sheet as entities.
            Add("istisna", "|201=17/1 Kültür ve Eğitim Amacı Taşıyan İşlemler" +
                "|202=17/2-a Sağlık, Çevre Ve Sosyal Yardım Amaçlı İşlemler" +
                "|204=17/2-c Yabancı Diplomatik Organ Ve Hayır Kurumlarının Yapacakları Bağışlarla İlgili Mal Ve Hizmet Alışları" +
                "|205=17/2-d Taşınmaz Kültür Varlıklarına İlişkin Teslimler ve Mimarlık Hizmetleri" +
                "|206=17/2-e Mesleki Kuruluşların İşlemleri" +
                "|207=17/3 Askeri Fabrika, Tersane ve Atölyelerin İşlemleri" +
                "|208=17/4-c Birleşme, Devir, Dönüşüm ve Bölünme İşlemleri" +
                "|209=17/4-e Banka ve Sigorta Muameleleri Vergisi Kapsamına Giren İşlemler" +
                "|211=17/4-h Zirai Amaçlı Su Teslimleri İle Köy Tüzel Kişiliklerince Yapılan İçme Suyu teslimleri" +
                "|212=17/4-ı Serbest Bölgelerde Verilen Hizmetler" +
                "|213=17/4-j Boru Hattı İle Yapılan Petrol Ve Gaz Taşımacılığı" +
                "|214=17/4-k Organize Sanayi Bölgelerindeki Arsa ve İşyeri Teslimleri İle Konut Yapı Kooperatiflerinin Üyelerine Konut Teslimleri" +
                "|215=17/4-l Varlık Yönetim Şirketlerinin İşlemleri" +
                "|216=17/4-m Tasarruf Mevduatı Sigorta Fonunun İşlemleri" +
                "|217=17/4-n Basın-Yayın ve Enformasyon Genel Müdürlüğüne Verilen Haber Hizmetleri" +
                "|218=KDV 17/4-o md. Gümrük Antrepoları, Geçici Depolama Yerleri ile Gümrüklü Sahalarda Vergisiz Satış Yapılan İşyeri, Depo ve Ardiye Gibi Bağımsız Birimlerin Kiralanması" +
                "|219=Hazine , Toplu Konut İdaresi Başkanlığı, Belediyeler, il özel idareleri ve yatırım izleme ve koordinasyon başkanlıklarının İşlemleri" +
                "|220=17/4-r İki Tam Yıl Süreyle Sahip Olunan Taşınmaz ve İştirak Hisseleri ile 15/7/2023 tarihinden önce kurumların aktifinde kayıtlı Taşınmaz satışı" +
                "|221=Geçici 15 Konut Yapı Kooperatifleri, Belediyeler ve Sosyal Güvenlik Kuruluşlarına Verilen İnşaat Taahhüt Hizmeti" +
                "|223=Geçici 20/1 Teknoloji Geliştirme Bölgelerinde Yapılan İşlemler" +
                "|225=Geçici 23 Milli Eğitim Bakanlığına Yapılan Bilgisayar Bağışları İle İlgili Teslimler" +
                "|226=17/2-b Özel Okulları, Üniversite ve Yüksekokullar Tarafından Verilen Bedelsiz Eğitim Ve Öğretim Hizmetleri" +
                "|227=17/2-b Kanunların Gösterdiği Gerek Üzerine Bedelsiz Olarak Yapılan Teslim ve Hizmetler" +
                "|228=17/2-b Kanunun (17/1) Maddesinde Sayılan Kurum ve Kuruluşlara Bedelsiz Olarak Yapılan Teslimler" +
                "|229=Gıda Bankacılığı Faaliyetinde Bulunan Darülacezeye, Dernek ve Vakıflara Bağışlanan, Gıda, Temizlik, Giyecek ve Yakacak Maddeleri" +
                "|230=17/4-g Külçe Altın, Külçe Gümüş Ve Kiymetli Taşlarin Teslimi" +
                "|231=17/4-g Metal Plastik, Lastik, Kauçuk, Kağit, Cam Hurda Ve Atıkların Teslimi" +
                "|232=17/4-g Döviz, Para, Damga Pulu, Değerli Kağıtlar, Hisse Senedi ve Tahvil Teslimleri" +
                "|233=2942 Sayılı Kamulaştırma Kanunu Kapsamında Taşınmazların Kamulaştırmayı Yapan Devlet ve Kamu Tüzel Kişilerine Devri" +
                "|234=17/4-ş Konut Finansmanı Amacıyla Teminat Gösterilen ve İpotek Konulan Konutların Teslimi" +
                "|235=16/1-c Transit ve Gümrük Antrepo Rejimleri İle Geçici Depolama ve Serbest Bölge Hükümlerinin Uygulandığiı Malların Teslimi" +
                "|236=19/2 Usulüne Göre Yürürlüğe Girmiş Uluslararası Anlaşmalar Kapsamındaki İstisnalar (İade Hakkı Tanınmayan)" +
                "|237=17/4-t 5300 Sayılı Kanuna Göre Düzenlenen Ürün Senetlerinin İhtisas/Ticaret Borsaları Aracılığıyla İlk Teslimlerinden Sonraki Teslim" +
                "|238=17/4-u Varlıkların Varlık Kiralama Şirketlerine Devri İle Bu Varlıkların Varlık Kiralama Şirketlerince Kiralanması ve Devralınan Kuruma Devri" +
                "|239=17/4-y Taşınmazların Finansal Kiralama Şirketlerine Devri, Finansal Kiralama Şirketi Tarafından Devredene Kiralanması ve Devri" +
                "|240=17/4-z Patentli Veya Faydalı Model Belgeli Buluşa İlişkin Gayri Maddi Hakların Kiralanması, Devri ve Satışı" +
                "|241=TürkAkım Gaz Boru Hattı Projesine İlişkin Anlaşmanın (9/b) Maddesinde Yer Alan Hizmetler" +
                "|242=KDV 17/4-ö md. Gümrük Antrepoları, Geçici Depolama Yerleri ile Gümrüklü Sahalarda, İthalat ve İhracat İşlemlerine konu mallar ile transit rejim kapsamında işlem gören mallar için verilen ardiye, depolama ve terminal hizmetleri" +
                "|250=Diğerleri" +
                "|301=11/1-a Mal İhracatı" +
                "|302=11/1-a Hizmet İhracatı" +
                "|303=11/1-a Roaming Hizmetleri" +
                "|304=13/a Deniz Hava ve Demiryolu Taşıma Araçlarının Teslimi İle İnşa, Tadil, Bakım ve Onarımları" +
                "|305=13/b Deniz ve Hava Taşıma Araçları İçin Liman Ve Hava Meydanlarında Yapılan Hizmetler" +
                "|306=13/c Petrol Aramaları ve Petrol Boru Hatlarının İnşa ve Modernizasyonuna İlişkin Yapılan Teslim ve Hizmetler" +
                "|307=13/c Maden Arama, Altın, Gümüş ve Platin Madenleri İçin İşletme, Zenginleştirme Ve Rafinaj Faaliyetlerine İlişkin Teslim Ve Hizmetler" +
                "|308=13/d Teşvikli Yatırım Mallarının Teslimi" +
                "|309=13/e Liman Ve Hava Meydanlarının İnşası, Yenilenmesi Ve Genişletilmesi" +
                "|310=13/f Ulusal Güvenlik Amaçlı Teslim ve Hizmetler" +
                "|311=14/1 Uluslararası Taşımacılık" +
                "|312=15/a Diplomatik Organ Ve Misyonlara Yapılan Teslim ve Hizmetler" +
                "|313=15/b Uluslararası Kuruluşlara Yapılan Teslim ve Hizmetler" +
                "|314=19/2 Usulüne Göre Yürürlüğe Girmiş Uluslar Arası Anlaşmalar Kapsamındaki İstisnalar" +
                "|315=14/3 İhraç Konusu Eşyayı Taşıyan Kamyon, Çekici ve Yarı Romorklara Yapılan Motorin Teslimleri" +
                "|316=11/1-a Serbest Bölgelerdeki Müşteriler İçin Yapılan Fason Hizmetler" +
                "|317=17/4-s Engellilerin Eğitimleri, Meslekleri ve Günlük Yaşamlarına İlişkin Araç-Gereç ve Bilgisayar Programları" +
                "|318=Geçici 29 3996 Sayılı Kanuna Göre Yap-İşlet-Devret Modeli Çerçevesinde Gerçekleştirilecek Projeler, 3359 Sayılı Kanuna Göre Kiralama Karşılığı Yaptırılan Sağlık Tesislerine İlişkin Projeler ve 652 Sayılı Kanun Hükmünde Kararnameye Göre Kiralama Karşılığı Yaptırılan Eğitim Öğretim Tesislerine İlişkin Projelere İlişkin Teslim ve Hizmetler" +
                "|319=13/g Başbakanlık Merkez Teşkilatına Yapılan Araç Teslimleri" +
                "|320=Geçici 16 (6111 sayılı K.) İSMEP Kapsamında İstanbul İl Özel İdaresi'ne Bağlı Olarak Faaliyet Gösteren \"İstanbul Proje Koordinasyon Birimi\"ne Yapılacak Teslim ve Hizmetler" +
                "|321=Geçici 26 Birleşmiş Milletler (BM) ile Kuzey Atlantik Antlaşması Teşkilatı (NATO) Temsilcilikleri ve Bu Teşkilatlara Bağlı Program, Fon ve Özel İhtisas Kuruluşları ile İktisadi İşbirliği ve Kalkınma Teşkilatına (OECD) Resmi Kullanımları İçin Yapılacak Mal Teslimi ve Hizmet İfaları, Bunların Sosyal ve Ekonomik Yardım Amacıyla Bedelsiz Olarak Yapacakları Mal Teslimi ve Hizmet İfaları İle İlgili Bunlara Yapılan Mal Teslimi ve Hizmet İfaları" +
                "|322=11/1-a Türkiye'de İkamet Etmeyenlere Özel Fatura ile Yapılan Teslimler (Bavul Ticareti)" +
                "|323=13/ğ 5300 Sayılı Kanuna Göre Düzenlenen Ürün Senetlerinin İhtisas/Ticaret Borsaları Aracılığıyla İlk Teslimi" +
                "|324=13/h Türkiye Kızılay Derneğine Yapılan Teslim ve Hizmetler ile Türkiye Kızılay Derneğinin Teslim ve Hizmetleri" +
                "|325=13/ı Yem Teslimleri" +
                "|326=13/ı Gıda, Tarım ve Hayvancılık Bakanlığı Tarafından Tescil Edilmiş Gübrelerin Teslimi" +
                "|327=13/ı Gıda, Tarım ve Hayvancılık Bakanlığı Tarafından Tescil Edilmiş Gübrelerin İçeriğinde Bulunan Hammaddelerin Gübre Üreticilerine Teslimi" +
                "|328=13/i Konut veya İşyeri Teslimleri" +
                "|329=Eğitimde Fırsatları Artırma ve Teknolojiyi İyileştirme Hareketi (FATİH) projesi Kapsamında Milli Eğitim Bakanlığına Yapılacak Mal Teslimi ve Hizmet İfası" +
                "|330=KDV 13/j md. Organize Sanayi Bölgeleri ile Küçük Sanayi Sitelerinin İnşasına İlişkin Teslim ve Hizmetler" +
                "|331=KDV 13/m md. Ar-Ge, Yenilik ve Tasarım Faaliyetlerinde Kullanılmak Üzere Yapılan Yeni Makina ve Teçhizat Teslimlerinde İstisna" +
                "|332=KDV Geçici 39. Md. İmalat Sanayiinde Kullanılmak Üzere Yapılan Yeni Makina ve Teçhizat Teslimlerinde İstisna" +
                "|333=KDV 13/k md. Kapsamında Genel ve Özel Bütçeli Kamu İdarelerine, İl Özel İdarelerine, Belediyelere ve Köylere bağışlanan Tesislerin İnşasına İlişkin İstisna" +
                "|334=KDV 13/l md. Kapsamında Yabancılara Verilen Sağlık Hizmetlerinde İstisna" +
                "|335=KDV 13/n Basılı Kitap ve Süreli Yayınların Teslimleri" +
                "|336=Geçici 46 UEFA Müsabakaları Kapsamında Yapılacak Teslim ve Hizmetler" +
                "|337=Türk Akım Gaz Boru Hattı Projesine İlişkin Anlaşmanın (9/h) Maddesi Kapsamındaki Gaz Taşıma Hizmetleri" +
                "|338=İmalatçıların Mal İhracatları" +
                "|339=İmalat Sanayii ile Turizme Yönelik Yatırım Teşvik Belgesi Kapsamındaki İnşaat İşlerine İlişkin Teslim ve Hizmetler" +
                "|340=Elektrik Motorlu Taşıt Araçlarının Geliştirilmesine Yönelik Mühendislik Hizmetleri" +
                "|341=Afetzedelere Bağışlanacak Konutların İnşasına İlişkin İstisna" +
                "|342=Genel Bütçeli Kamu İdarelerine Bağışlanacak Taşınmazların İnşasına İlişkin İstisna" +
                "|343=Genel Bütçeli Kamu İdarelerine Bağışlanacak Konutların Yabancı Devlet Kurum ve Kuruluşlarına Teslimine İlişkin İstisna" +
                "|344=13/o Milli Savunma ve İç Güvenlik İhtiyaçlarında Kullanılmak Üzere Taşıt Teslimi" +
                "|350=Diğerleri" +
                "|351=KDV - İstisna Olmayan Diğer" +
                "|555=KDV Oran Kontrolüne Tabi Olmayan Satışlar" +
                "|101=İhracat İstisnası" +
                "|102=Diplomatik İstisna" +
                "|103=Askeri Amaçlı İstisna" +
                "|104=Petrol Arama Faaliyetlerinde Bulunanlara Yapılan Teslimler" +
                "|105=Uluslararası Anlaşmadan Doğan İstisna" +
                "|106=Diğer İstisnalar" +
                "|107=7/a Maddesi Kapsamında Yapılan Teslimler" +
                "|108=Geçici 5. Madde Kapsamında Yapılan Teslimler" +
                "|151=ÖTV - İstisna Olmayan Diğer" +
                "|001=Diplomatik İstisna" +
                "|801=Milli Piyango, Spor Toto vb. Oyunlar" +
                "|802=At Yarışları ve Diğer Müşterek Bahis ve Talih Oyunları" +
                "|803=Profesyonel Sanatçıların Yer Aldığı Gösteriler, Konserler, Profesyonel Sporcuların Katıldığı Sportif Faaliyetler, Maçlar, Yarışlar ve Yarışmalar" +
                "|804=Gümrük Depolarında ve Müzayede Mahallerinde Yapılan Satışlar" +
                "|805=Altından Mamül veya Altın İçeren Ziynet Eşyaları İle Sikke Altınların Teslimi" +
                "|806=Tütün Mamülleri" +
                "|807=Muzır Neşriyat Kapsamındaki Gazete, Dergi vb. Periyodik Yayınlar" +
                "|808=Gümüşten Mamul veya Gümüş İçeren Ziynet Eşyaları ile Sikke Gümüşlerin Teslimi" +
                "|809=Belediyeler Tarafından Yapılan Şehir İçi Yolcu Taşımacılığında Kullanılan Biletlerin ve Kartların Bayiler Tarafından Satışı" +
                "|810=Ön Ödemeli Elektronik Haberleşme Hizmetleri" +
                "|811=TŞOF Tarafından Araç Plakaları ile Sürücü Kurslarında Kullanılan Bir Kısım Evrakın Teslimi" +
                "|812=KDV Uygulanmadan Alınan İkinci El Motorlu Kara Taşıtı veya Taşınmaz Teslimi" +
                "|701=3065 s. KDV Kanununun 11/1-c md. Kapsamındaki İhraç Kayıtlı Satış" +
                "|702=DİİB ve Geçici Kabul Rejimi Kapsamındaki Satışlar" +
                "|703=4760 s. ÖTV Kanununun 8/2 Md. Kapsamındaki İhraç Kayıtlı Satış" +
                "|704=3065 sayılı KDV Kanununun (11/1-c) maddesi ve 4760 s. Ötv Kanununun 8/2. Md. Kapsamındaki İhraç Kayıtlı Satış|");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Payment rows taken only from the first PaymentMeans. They are left out of the internet-sale
    /// sheet, whose own block shows the payment details.
    /// </summary>
    private const string StandardPaymentField =
        " <xsl:for-each select=\"cac:PaymentMeans[1]\">\r\n" +
        "  <xsl:if test=\"normalize-space(cbc:PaymentMeansCode)\"><tr><td>Ödeme Şekli</td><td><xsl:call-template name=\"odeme\"><xsl:with-param name=\"k\" select=\"cbc:PaymentMeansCode\"/></xsl:call-template></td></tr></xsl:if>\r\n" +
        "  <xsl:call-template name=\"satir\"><xsl:with-param name=\"e\" select=\"'Ödeme Notu'\"/><xsl:with-param name=\"v\" select=\"cbc:InstructionNote\"/></xsl:call-template>\r\n" +
        "  <xsl:call-template name=\"satir\"><xsl:with-param name=\"e\" select=\"'Hesap Açıklaması'\"/><xsl:with-param name=\"v\" select=\"cac:PayeeFinancialAccount/cbc:PaymentNote\"/></xsl:call-template>\r\n" +
        " </xsl:for-each>";

    // The invoice's header extras, other parties, recipient, tax names, line extras and totals
    // extras; the internet-sale invoice shows its payment details in its own block instead.
    private static string StandardInvoiceFields(DocumentKind kind) =>
        "<xsl:variable name=\"yn\" select=\"/*/cbc:Note[" + YaziNote + "]\"/>" +
        "<xsl:template name=\"st-bilgi-ek\">\r\n" +
        " <xsl:for-each select=\"/*/*/cac:Party/cac:PartyIdentification/cbc:ID[@schemeID='SEVKIYATNO'][normalize-space(.)]\"><tr><td>İDİS Sevkiyat No</td><td><xsl:value-of select=\".\"/></td></tr></xsl:for-each>\r\n" +
        " <xsl:for-each select=\"cac:InvoicePeriod[normalize-space(cbc:StartDate) != '' or normalize-space(cbc:EndDate) != '']\">\r\n" +
        "  <tr><td>Fatura Dönemi</td><td><xsl:call-template name=\"tarih\"><xsl:with-param name=\"d\" select=\"cbc:StartDate\"/></xsl:call-template><xsl:if test=\"normalize-space(cbc:StartDate) and normalize-space(cbc:EndDate)\"><xsl:text> - </xsl:text></xsl:if><xsl:call-template name=\"tarih\"><xsl:with-param name=\"d\" select=\"cbc:EndDate\"/></xsl:call-template></td></tr>\r\n" +
        " </xsl:for-each>\r\n" +
        " <xsl:if test=\"cbc:InvoiceTypeCode='SGK'\"><xsl:call-template name=\"satir\"><xsl:with-param name=\"e\" select=\"'Sağlık Fatura Tipi'\"/><xsl:with-param name=\"v\" select=\"cbc:AccountingCost\"/></xsl:call-template></xsl:if>\r\n" +
        " <xsl:call-template name=\"satir\"><xsl:with-param name=\"e\" select=\"'Mükellef Kodu'\"/><xsl:with-param name=\"v\" select=\"cac:AdditionalDocumentReference[cbc:DocumentTypeCode='MUKELLEF_KODU']/cbc:DocumentType\"/></xsl:call-template>\r\n" +
        " <xsl:call-template name=\"satir\"><xsl:with-param name=\"e\" select=\"'Mükellef Adı'\"/><xsl:with-param name=\"v\" select=\"cac:AdditionalDocumentReference[cbc:DocumentTypeCode='MUKELLEF_ADI']/cbc:DocumentType\"/></xsl:call-template>\r\n" +
        " <xsl:call-template name=\"satir\"><xsl:with-param name=\"e\" select=\"'Dosya No'\"/><xsl:with-param name=\"v\" select=\"cac:AdditionalDocumentReference[cbc:DocumentTypeCode='DOSYA_NO']/cbc:DocumentType\"/></xsl:call-template>\r\n" +
        " <xsl:for-each select=\"cac:ContractDocumentReference[cbc:ID/@schemeID='YTBNO']\">\r\n" +
        "  <xsl:call-template name=\"satir\"><xsl:with-param name=\"e\" select=\"'Yatırım Teşvik No'\"/><xsl:with-param name=\"v\" select=\"cbc:ID\"/></xsl:call-template>\r\n" +
        "  <xsl:if test=\"normalize-space(cbc:IssueDate)\"><tr><td>Yatırım Teşvik Tarihi</td><td><xsl:call-template name=\"tarih\"><xsl:with-param name=\"d\" select=\"cbc:IssueDate\"/></xsl:call-template></td></tr></xsl:if>\r\n" +
        " </xsl:for-each>\r\n" +
        " <xsl:for-each select=\"cac:AdditionalDocumentReference[cbc:DocumentType='KARSIBELGENO']\">\r\n" +
        "  <tr><td>Karşı Belge No</td><td><xsl:value-of select=\"cbc:ID\"/><xsl:if test=\"normalize-space(cbc:IssueDate)\"> · <xsl:call-template name=\"tarih\"><xsl:with-param name=\"d\" select=\"cbc:IssueDate\"/></xsl:call-template></xsl:if></td></tr>\r\n" +
        " </xsl:for-each>" +
        (kind == DocumentKind.EArsivInternet ? "" : StandardPaymentField) +
        " <xsl:for-each select=\"cac:PaymentTerms\">\r\n" +
        "  <xsl:call-template name=\"satir\"><xsl:with-param name=\"e\" select=\"'Ödeme Koşulu'\"/><xsl:with-param name=\"v\" select=\"cbc:Note\"/></xsl:call-template>\r\n" +
        "  <xsl:if test=\"normalize-space(cbc:PenaltySurchargePercent)\"><tr><td>Gecikme Oranı</td><td>%<xsl:value-of select=\"format-number(cbc:PenaltySurchargePercent,'#.##0,##','tr')\"/></td></tr></xsl:if>\r\n" +
        "  <xsl:if test=\"normalize-space(cbc:PaymentDueDate) and not(../cac:PaymentMeans/cbc:PaymentDueDate)\"><tr><td>Vade</td><td><xsl:call-template name=\"tarih\"><xsl:with-param name=\"d\" select=\"cbc:PaymentDueDate\"/></xsl:call-template></td></tr></xsl:if>\r\n" +
        " </xsl:for-each>\r\n" +
        " <xsl:for-each select=\"cac:AdditionalDocumentReference[not(cac:Attachment) and not(cbc:DocumentTypeCode='MUKELLEF_KODU' or cbc:DocumentTypeCode='MUKELLEF_ADI' or cbc:DocumentTypeCode='DOSYA_NO') and not(cbc:DocumentType='KARSIBELGENO' or cbc:DocumentType='KAGIT' or cbc:DocumentType='ELEKTRONIK')][normalize-space(cbc:ID)]\">\r\n" +
        "  <tr><td><xsl:choose><xsl:when test=\"normalize-space(cbc:ID/@schemeID)\"><xsl:call-template name=\"st-ad\"><xsl:with-param name=\"t\" select=\"$st-t-kimlik\"/><xsl:with-param name=\"k\" select=\"string(cbc:ID/@schemeID)\"/></xsl:call-template></xsl:when><xsl:otherwise>Ek Belge<xsl:if test=\"normalize-space(cbc:DocumentType)\"> (<xsl:value-of select=\"cbc:DocumentType\"/>)</xsl:if></xsl:otherwise></xsl:choose></td><td><xsl:value-of select=\"cbc:ID\"/><xsl:if test=\"normalize-space(cbc:IssueDate)\"> · <xsl:call-template name=\"tarih\"><xsl:with-param name=\"d\" select=\"cbc:IssueDate\"/></xsl:call-template></xsl:if><xsl:if test=\"normalize-space(cbc:DocumentDescription)\"> · <xsl:value-of select=\"cbc:DocumentDescription\"/></xsl:if></td></tr>\r\n" +
        " </xsl:for-each>\r\n" +
        " <xsl:for-each select=\"cac:ContractDocumentReference[not(cbc:ID/@schemeID='YTBNO')][normalize-space(cbc:ID)]\">\r\n" +
        "  <tr><td>Kontrat</td><td><xsl:value-of select=\"cbc:ID\"/><xsl:if test=\"normalize-space(cbc:IssueDate)\"> · <xsl:call-template name=\"tarih\"><xsl:with-param name=\"d\" select=\"cbc:IssueDate\"/></xsl:call-template></xsl:if></td></tr>\r\n" +
        " </xsl:for-each>\r\n" +
        " <xsl:for-each select=\"cac:ReceiptDocumentReference[normalize-space(cbc:ID)]\">\r\n" +
        "  <tr><td>Alındı Belgesi</td><td><xsl:value-of select=\"cbc:ID\"/><xsl:if test=\"normalize-space(cbc:IssueDate)\"> · <xsl:call-template name=\"tarih\"><xsl:with-param name=\"d\" select=\"cbc:IssueDate\"/></xsl:call-template></xsl:if></td></tr>\r\n" +
        " </xsl:for-each>\r\n" +
        " <xsl:for-each select=\"cac:OriginatorDocumentReference[normalize-space(cbc:ID)]\">\r\n" +
        "  <tr><td>Başlangıç Belgesi</td><td><xsl:value-of select=\"cbc:ID\"/><xsl:if test=\"normalize-space(cbc:IssueDate)\"> · <xsl:call-template name=\"tarih\"><xsl:with-param name=\"d\" select=\"cbc:IssueDate\"/></xsl:call-template></xsl:if></td></tr>\r\n" +
        " </xsl:for-each>\r\n" +
        "</xsl:template>\r\n" +
        // ÖKC receipts and the other parties (intermediary, original seller and buyer).
        "<xsl:template name=\"st-ek-blok\">\r\n" +
        " <xsl:variable name=\"okc\" select=\"cac:BillingReference/cac:AdditionalDocumentReference[cbc:DocumentTypeCode='OKCBF']\"/>\r\n" +
        " <xsl:if test=\"$okc\">\r\n" +
        "  <div class=\"blok\">\r\n" +
        "   <div class=\"ara-baslik\">ÖKC Bilgi Fişleri</div>\r\n" +
        "   <table class=\"satirlar\">\r\n" +
        "    <thead><tr><th>Fiş No</th><xsl:if test=\"normalize-space($okc/cbc:IssueDate)\"><th>Tarih</th></xsl:if><xsl:if test=\"normalize-space($okc/cac:ValidityPeriod/cbc:StartTime)\"><th>Saat</th></xsl:if><xsl:if test=\"normalize-space($okc/cbc:DocumentDescription)\"><th>Tip</th></xsl:if><xsl:if test=\"normalize-space($okc/cac:Attachment/cac:ExternalReference/cbc:URI)\"><th>Z Rapor No</th></xsl:if><xsl:if test=\"normalize-space($okc/cac:IssuerParty/cbc:EndpointID)\"><th>ÖKC Seri No</th></xsl:if></tr></thead>\r\n" +
        "    <tbody>\r\n" +
        "     <xsl:for-each select=\"$okc\">\r\n" +
        "      <tr><td><xsl:value-of select=\"cbc:ID\"/></td>\r\n" +
        "       <xsl:if test=\"normalize-space($okc/cbc:IssueDate)\"><td><xsl:call-template name=\"tarih\"><xsl:with-param name=\"d\" select=\"cbc:IssueDate\"/></xsl:call-template></td></xsl:if>\r\n" +
        "       <xsl:if test=\"normalize-space($okc/cac:ValidityPeriod/cbc:StartTime)\"><td><xsl:value-of select=\"substring(cac:ValidityPeriod/cbc:StartTime,1,5)\"/></td></xsl:if>\r\n" +
        "       <xsl:if test=\"normalize-space($okc/cbc:DocumentDescription)\"><td><xsl:call-template name=\"st-ad\"><xsl:with-param name=\"t\" select=\"$st-t-okc\"/><xsl:with-param name=\"k\" select=\"string(cbc:DocumentDescription)\"/></xsl:call-template></td></xsl:if>\r\n" +
        "       <xsl:if test=\"normalize-space($okc/cac:Attachment/cac:ExternalReference/cbc:URI)\"><td><xsl:value-of select=\"cac:Attachment/cac:ExternalReference/cbc:URI\"/></td></xsl:if>\r\n" +
        "       <xsl:if test=\"normalize-space($okc/cac:IssuerParty/cbc:EndpointID)\"><td><xsl:value-of select=\"cac:IssuerParty/cbc:EndpointID\"/></td></xsl:if>\r\n" +
        "      </tr>\r\n" +
        "     </xsl:for-each>\r\n" +
        "    </tbody>\r\n" +
        "   </table>\r\n" +
        "  </div>\r\n" +
        " </xsl:if>\r\n" +
        " <xsl:variable name=\"diger\" select=\"cac:SellerSupplierParty/cac:Party[(normalize-space(cac:PartyName/cbc:Name) != '' or normalize-space(cac:PartyIdentification/cbc:ID) != '')] | cac:BuyerCustomerParty/cac:Party[(normalize-space(cac:PartyName/cbc:Name) != '' or normalize-space(cac:PartyIdentification/cbc:ID) != '')][not(cac:PartyIdentification/cbc:ID[@schemeID='PARTYTYPE'][starts-with(.,'EXPORT') or .='TAXFREE'])]\"/>\r\n" +
        " <xsl:if test=\"cac:TaxRepresentativeParty[(normalize-space(cac:PartyName/cbc:Name) or normalize-space(cac:PartyIdentification/cbc:ID))] or $diger\">\r\n" +
        "  <div class=\"blok\">\r\n" +
        "   <div class=\"ara-baslik\">Diğer Taraflar</div>\r\n" +
        "   <table class=\"bilgi\">\r\n" +
        "    <xsl:for-each select=\"cac:TaxRepresentativeParty[(normalize-space(cac:PartyName/cbc:Name) != '' or normalize-space(cac:PartyIdentification/cbc:ID) != '')]\">\r\n" +
        "     <tr><td>Aracı Kurum</td><td><xsl:value-of select=\"cac:PartyName/cbc:Name\"/>\r\n" +
        "      <xsl:for-each select=\"cac:PartyIdentification/cbc:ID[not(@schemeID='PARTYTYPE' or @schemeID='SEVKIYATNO')][normalize-space(.)]\"><div class=\"kucuk\"><xsl:call-template name=\"kimlik-adi\"><xsl:with-param name=\"k\" select=\"@schemeID\"/></xsl:call-template>: <xsl:apply-templates select=\".\" mode=\"v\"/></div></xsl:for-each>\r\n" +
        "      <xsl:if test=\"normalize-space(cac:PartyTaxScheme/cac:TaxScheme/cbc:Name)\"><div class=\"kucuk\">Vergi Dairesi: <xsl:value-of select=\"cac:PartyTaxScheme/cac:TaxScheme/cbc:Name\"/></div></xsl:if></td></tr>\r\n" +
        "    </xsl:for-each>\r\n" +
        "    <xsl:for-each select=\"cac:SellerSupplierParty/cac:Party[(normalize-space(cac:PartyName/cbc:Name) != '' or normalize-space(cac:PartyIdentification/cbc:ID) != '')]\">\r\n" +
        "     <tr><td>Asıl Satıcı</td><td><xsl:call-template name=\"st-ozet\"/></td></tr>\r\n" +
        "    </xsl:for-each>\r\n" +
        "    <xsl:for-each select=\"cac:BuyerCustomerParty/cac:Party[(normalize-space(cac:PartyName/cbc:Name) != '' or normalize-space(cac:PartyIdentification/cbc:ID) != '')][not(cac:PartyIdentification/cbc:ID[@schemeID='PARTYTYPE'][starts-with(.,'EXPORT') or .='TAXFREE'])]\">\r\n" +
        "     <tr><td>Asıl Alıcı</td><td><xsl:call-template name=\"st-ozet\"/></td></tr>\r\n" +
        "    </xsl:for-each>\r\n" +
        "   </table>\r\n" +
        "  </div>\r\n" +
        " </xsl:if>\r\n" +
        "</xsl:template>\r\n" +
        "<xsl:template name=\"st-alici\">\r\n" +
        " <xsl:variable name=\"dis\" select=\"cac:BuyerCustomerParty/cac:Party[cac:PartyIdentification/cbc:ID[@schemeID='PARTYTYPE'][starts-with(.,'EXPORT') or .='TAXFREE']]\"/>\r\n" +
        " <xsl:choose>\r\n" +
        "  <xsl:when test=\"$dis\">\r\n" +
        "   <xsl:apply-templates select=\"$dis[1]\" mode=\"taraf\"/>\r\n" +
        "   <xsl:for-each select=\"$dis[1]/cac:Person[normalize-space(cac:IdentityDocumentReference/cbc:ID)]\"><div>Pasaport No: <xsl:value-of select=\"cac:IdentityDocumentReference/cbc:ID\"/></div></xsl:for-each>\r\n" +
        "   <xsl:for-each select=\"$dis[1]/cac:Person/cbc:NationalityID[normalize-space(.)]\"><div>Ülkesi: <xsl:call-template name=\"st-ad\"><xsl:with-param name=\"t\" select=\"$st-t-ulke\"/><xsl:with-param name=\"k\" select=\"string(.)\"/></xsl:call-template></div></xsl:for-each>\r\n" +
        "   <xsl:for-each select=\"cac:AccountingCustomerParty/cac:Party[(cac:PartyName or cac:PartyIdentification) and not(cac:PartyIdentification/cbc:ID = ../../cac:TaxRepresentativeParty/cac:PartyIdentification/cbc:ID)]\"><div class=\"kucuk\">Gümrük / Aracı Kurum: <xsl:call-template name=\"st-ozet\"/></div></xsl:for-each>\r\n" +
        "  </xsl:when>\r\n" +
        "  <xsl:otherwise><xsl:apply-templates select=\"cac:AccountingCustomerParty/cac:Party\" mode=\"taraf\"/></xsl:otherwise>\r\n" +
        " </xsl:choose>\r\n" +
        "</xsl:template>\r\n" +
        "<xsl:template name=\"st-vergi-adi\">\r\n" +
        " <xsl:variable name=\"k\" select=\"string(cac:TaxCategory/cac:TaxScheme/cbc:TaxTypeCode)\"/>\r\n" +
        " <xsl:variable name=\"v\" select=\"substring-before(substring-after($st-t-vergi,concat('|',$k,'=')),'|')\"/>\r\n" +
        " <xsl:choose>\r\n" +
        "  <xsl:when test=\"$k != '' and $v != ''\"><xsl:value-of select=\"$v\"/></xsl:when>\r\n" +
        "  <xsl:when test=\"normalize-space(cac:TaxCategory/cac:TaxScheme/cbc:Name)\"><xsl:value-of select=\"cac:TaxCategory/cac:TaxScheme/cbc:Name\"/></xsl:when>\r\n" +
        "  <xsl:otherwise><xsl:choose><xsl:when test=\"$k != ''\"><xsl:value-of select=\"$k\"/></xsl:when><xsl:otherwise>Vergi</xsl:otherwise></xsl:choose></xsl:otherwise>\r\n" +
        " </xsl:choose>\r\n" +
        "</xsl:template>\r\n" +
        "<xsl:template name=\"st-kalem-alt\">\r\n <xsl:if test=\"normalize-space(cac:Item/cbc:Description)\"><div class=\"kucuk\"><xsl:value-of select=\"cac:Item/cbc:Description\"/></div></xsl:if>\r\n <xsl:for-each select=\"cac:TaxTotal/cac:TaxSubtotal[cac:TaxCategory/cac:TaxScheme/cbc:TaxTypeCode!='0015'][not(cbc:CalculationSequenceNumeric = -1)]\"><div class=\"kucuk\"><xsl:call-template name=\"st-vergi-adi\"/><xsl:if test=\"normalize-space(cbc:Percent)\"> %<xsl:value-of select=\"format-number(cbc:Percent,'#.##0,##','tr')\"/></xsl:if>: <xsl:call-template name=\"tutar\"><xsl:with-param name=\"n\" select=\"cbc:TaxAmount\"/></xsl:call-template></div></xsl:for-each>\r\n <xsl:for-each select=\"cbc:Note[normalize-space(.)]\"><div class=\"kucuk\"><xsl:value-of select=\".\"/></div></xsl:for-each>\r\n</xsl:template>\r\n" +
        "<xsl:template name=\"st-kalem-ek\">\r\n" +
        " <xsl:variable name=\"profil\" select=\"string(/*/cbc:ProfileID)\"/>\r\n" +
        " <div class=\"kucuk\">\r\n" +
        "   <xsl:for-each select=\"cac:Item/cac:SellersItemIdentification/cbc:ID[normalize-space(.)]\"><span class=\"ek\">Mal Kodu: <xsl:value-of select=\".\"/></span></xsl:for-each>\r\n" +
        "   <xsl:for-each select=\"cac:Item/cac:BuyersItemIdentification/cbc:ID[normalize-space(.)]\"><span class=\"ek\">Alıcı Kodu: <xsl:value-of select=\".\"/></span></xsl:for-each>\r\n" +
        "   <xsl:for-each select=\"cac:Item/cac:ManufacturersItemIdentification/cbc:ID[normalize-space(.)]\"><span class=\"ek\">Barkod / Üretici Kodu: <xsl:value-of select=\".\"/></span></xsl:for-each>\r\n" +
        "   <xsl:for-each select=\"cac:Item/cbc:BrandName[normalize-space(.)]\"><span class=\"ek\">Marka: <xsl:value-of select=\".\"/></span></xsl:for-each>\r\n" +
        "   <xsl:if test=\"normalize-space(cac:Item/cbc:ModelName)\"><span class=\"ek\"><xsl:choose><xsl:when test=\"$profil='YATIRIMTESVIK'\">Makine Adı</xsl:when><xsl:otherwise>Model</xsl:otherwise></xsl:choose>: <xsl:value-of select=\"cac:Item/cbc:ModelName\"/></span></xsl:if>\r\n" +
        "   <xsl:for-each select=\"cac:Item/cac:OriginCountry/cbc:Name[normalize-space(.)]\"><span class=\"ek\">Menşei: <xsl:value-of select=\".\"/></span></xsl:for-each>\r\n" +
        "  </div>\r\n" +
        " <div class=\"kucuk\">\r\n" +
        "   <xsl:for-each select=\"cac:Item/cac:AdditionalItemIdentification[normalize-space(cbc:ID)]\"><span class=\"ek\"><xsl:choose><xsl:when test=\"cbc:ID/@schemeID\"><xsl:call-template name=\"st-ad\"><xsl:with-param name=\"t\" select=\"$st-t-kimlik\"/><xsl:with-param name=\"k\" select=\"string(cbc:ID/@schemeID)\"/></xsl:call-template></xsl:when><xsl:otherwise>Ek Kimlik</xsl:otherwise></xsl:choose>: <xsl:apply-templates select=\"cbc:ID\" mode=\"v\"/></span></xsl:for-each>\r\n" +
        "   <xsl:for-each select=\"cac:Item/cac:CommodityClassification[normalize-space(cbc:ItemClassificationCode)]\"><span class=\"ek\"><xsl:choose><xsl:when test=\"$profil='YATIRIMTESVIK'\">Harcama Tipi: <xsl:call-template name=\"st-kodlu\"><xsl:with-param name=\"t\" select=\"$st-t-harcama\"/><xsl:with-param name=\"k\" select=\"string(cbc:ItemClassificationCode)\"/></xsl:call-template></xsl:when><xsl:when test=\"$profil='STDKODFATURA'\">Standart Kod: <xsl:value-of select=\"cbc:ItemClassificationCode\"/></xsl:when><xsl:otherwise>Sınıflandırma Kodu: <xsl:value-of select=\"cbc:ItemClassificationCode\"/></xsl:otherwise></xsl:choose></span></xsl:for-each>\r\n" +
        "   <xsl:for-each select=\"cac:Item/cac:ItemInstance\">\r\n" +
        "    <xsl:for-each select=\"cac:LotIdentification/cbc:LotNumberID[normalize-space(.)]\"><span class=\"ek\">Parti / Lot: <xsl:value-of select=\".\"/></span></xsl:for-each>\r\n" +
        "    <xsl:if test=\"normalize-space(cbc:SerialID)\"><span class=\"ek\"><xsl:choose><xsl:when test=\"$profil='YATIRIMTESVIK'\">Makine Id</xsl:when><xsl:otherwise>Seri No</xsl:otherwise></xsl:choose>: <xsl:value-of select=\"cbc:SerialID\"/></span></xsl:if>\r\n" +
        "    <xsl:if test=\"normalize-space(cbc:ProductTraceID)\"><span class=\"ek\"><xsl:choose><xsl:when test=\"$profil='YATIRIMTESVIK'\">Makine Teçhizat Sıra No</xsl:when><xsl:otherwise>Ürün Takip No</xsl:otherwise></xsl:choose>: <xsl:value-of select=\"cbc:ProductTraceID\"/></span></xsl:if>\r\n" +
        "    <xsl:if test=\"normalize-space(cbc:ManufacturedDate)\"><span class=\"ek\">Üretim Tarihi: <xsl:call-template name=\"tarih\"><xsl:with-param name=\"d\" select=\"cbc:ManufacturedDate\"/></xsl:call-template></span></xsl:if>\r\n" +
        "    <xsl:if test=\"normalize-space(cbc:BestBeforeDate)\"><span class=\"ek\">Son Kullanma Tarihi: <xsl:call-template name=\"tarih\"><xsl:with-param name=\"d\" select=\"cbc:BestBeforeDate\"/></xsl:call-template></span></xsl:if>\r\n" +
        "    <xsl:for-each select=\"cbc:RegistrationID[normalize-space(.)]\"><span class=\"ek\">Kayıt No: <xsl:value-of select=\".\"/></span></xsl:for-each>\r\n" +
        "   </xsl:for-each>\r\n" +
        "   <xsl:for-each select=\"cac:SubInvoiceLine[normalize-space(cbc:InvoicedQuantity)]\"><span class=\"ek\">Standart Birim: <xsl:value-of select=\"format-number(cbc:InvoicedQuantity,'#.##0,########','tr')\"/><xsl:text> </xsl:text><xsl:call-template name=\"birim\"><xsl:with-param name=\"k\" select=\"cbc:InvoicedQuantity/@unitCode\"/></xsl:call-template></span></xsl:for-each>\r\n" +
        "  </div>\r\n" +
        " <xsl:for-each select=\"cac:Delivery[normalize-space(cac:DeliveryTerms/cbc:ID) != '' or cac:DeliveryAddress or cac:Shipment]\">\r\n" +
        "  <div class=\"kucuk\">\r\n" +
        "   <xsl:for-each select=\"cac:DeliveryTerms/cbc:ID[normalize-space(.)]\"><span class=\"ek\">Teslim Şartı: <xsl:choose><xsl:when test=\"@schemeID='INCOTERMS' or not(@schemeID)\"><xsl:call-template name=\"st-kodlu\"><xsl:with-param name=\"t\" select=\"$st-t-incoterms\"/><xsl:with-param name=\"k\" select=\"string(.)\"/></xsl:call-template></xsl:when><xsl:otherwise><xsl:value-of select=\".\"/></xsl:otherwise></xsl:choose></span></xsl:for-each>\r\n" +
        "   <xsl:for-each select=\"cac:DeliveryAddress[normalize-space(cbc:CityName) != '' or normalize-space(cbc:StreetName) != '' or normalize-space(cac:Country/cbc:Name) != '']\"><span class=\"ek\">Teslim Yeri: <xsl:call-template name=\"adres\"/></span></xsl:for-each>\r\n" +
        "   <xsl:for-each select=\"cac:Shipment/cac:ShipmentStage/cbc:TransportModeCode[normalize-space(.)]\"><span class=\"ek\">Gönderilme Şekli: <xsl:call-template name=\"st-kodlu\"><xsl:with-param name=\"t\" select=\"$st-t-tasima\"/><xsl:with-param name=\"k\" select=\"string(.)\"/></xsl:call-template></span></xsl:for-each>\r\n" +
        "   <xsl:for-each select=\"cac:Shipment/cac:GoodsItem/cbc:RequiredCustomsID[normalize-space(.)]\"><span class=\"ek\">GTİP: <xsl:value-of select=\".\"/></span></xsl:for-each>\r\n" +
        "   <xsl:for-each select=\"cac:Shipment/cbc:DeclaredCustomsValueAmount[normalize-space(.)]\"><span class=\"ek\">Beyan Edilen Kıymet: <xsl:call-template name=\"tutar\"><xsl:with-param name=\"n\" select=\".\"/></xsl:call-template></span></xsl:for-each>\r\n" +
        "   <xsl:for-each select=\"cac:Shipment/cac:TransportHandlingUnit/cac:ActualPackage[normalize-space(cbc:PackagingTypeCode) != '' or normalize-space(cbc:ID) != '' or normalize-space(cbc:Quantity) != '']\"><span class=\"ek\">Kap: <xsl:if test=\"normalize-space(cbc:PackagingTypeCode)\"><xsl:call-template name=\"st-ad\"><xsl:with-param name=\"t\" select=\"$st-t-kap\"/><xsl:with-param name=\"k\" select=\"string(cbc:PackagingTypeCode)\"/></xsl:call-template></xsl:if><xsl:if test=\"normalize-space(cbc:ID)\"> · No <xsl:value-of select=\"cbc:ID\"/></xsl:if><xsl:if test=\"normalize-space(cbc:Quantity)\"> · <xsl:value-of select=\"format-number(cbc:Quantity,'#.##0,########','tr')\"/> Adet</xsl:if></span></xsl:for-each>\r\n" +
        "   <xsl:for-each select=\"cac:Shipment/cac:TransportHandlingUnit/cac:CustomsDeclaration/cac:IssuerParty/cac:PartyIdentification/cbc:ID[normalize-space(.)]\"><span class=\"ek\"><xsl:call-template name=\"st-ad\"><xsl:with-param name=\"t\" select=\"$st-t-kimlik\"/><xsl:with-param name=\"k\" select=\"string(@schemeID)\"/></xsl:call-template>: <xsl:apply-templates select=\".\" mode=\"v\"/></span></xsl:for-each>\r\n" +
        "  </div>\r\n" +
        " </xsl:for-each>\r\n" +
        " <xsl:if test=\"/*/cbc:InvoiceTypeCode='OZELMATRAH'\">\r\n" +
        "  <xsl:for-each select=\"cac:TaxTotal/cac:TaxSubtotal[normalize-space(cac:TaxCategory/cbc:TaxExemptionReasonCode)]\">\r\n" +
        "   <div class=\"kucuk\"><span class=\"ek\">Özel Matrah: <xsl:choose><xsl:when test=\"normalize-space(cac:TaxCategory/cbc:TaxExemptionReason)\"><xsl:value-of select=\"cac:TaxCategory/cbc:TaxExemptionReasonCode\"/> · <xsl:value-of select=\"cac:TaxCategory/cbc:TaxExemptionReason\"/></xsl:when><xsl:otherwise><xsl:call-template name=\"st-kodlu\"><xsl:with-param name=\"t\" select=\"$st-t-istisna\"/><xsl:with-param name=\"k\" select=\"string(cac:TaxCategory/cbc:TaxExemptionReasonCode)\"/></xsl:call-template></xsl:otherwise></xsl:choose></span><xsl:if test=\"normalize-space(cbc:TaxableAmount)\"><span class=\"ek\">Özel Matrah Tutarı: <xsl:call-template name=\"tutar\"><xsl:with-param name=\"n\" select=\"cbc:TaxableAmount\"/></xsl:call-template></span></xsl:if></div>\r\n" +
        "  </xsl:for-each>\r\n" +
        " </xsl:if>\r\n" +
        " <xsl:for-each select=\"cac:AllowanceCharge[cbc:ChargeIndicator='true' or normalize-space(cbc:AllowanceChargeReason) != '']\">\r\n" +
        "  <div class=\"kucuk\"><span class=\"ek\"><xsl:choose><xsl:when test=\"cbc:ChargeIndicator='true'\">Artırım</xsl:when><xsl:otherwise>İskonto</xsl:otherwise></xsl:choose><xsl:if test=\"cbc:ChargeIndicator='true'\">: <xsl:if test=\"normalize-space(cbc:MultiplierFactorNumeric)\">%<xsl:value-of select=\"format-number(cbc:MultiplierFactorNumeric * 100,'#.##0,##','tr')\"/> · </xsl:if><xsl:call-template name=\"tutar\"><xsl:with-param name=\"n\" select=\"cbc:Amount\"/></xsl:call-template></xsl:if><xsl:if test=\"normalize-space(cbc:AllowanceChargeReason)\"> nedeni: <xsl:value-of select=\"cbc:AllowanceChargeReason\"/></xsl:if></span></div>\r\n" +
        " </xsl:for-each>\r\n" +
        "</xsl:template>\r\n" +
        "<xsl:template name=\"st-toplam-ek\">\r\n" +
        " <xsl:for-each select=\"cac:AllowanceCharge[starts-with(cbc:AllowanceChargeReason,'HKS')]\">\r\n" +
        "  <tr><td><xsl:call-template name=\"st-ad\"><xsl:with-param name=\"t\" select=\"$st-t-hks\"/><xsl:with-param name=\"k\" select=\"string(cbc:AllowanceChargeReason)\"/></xsl:call-template><xsl:if test=\"normalize-space(cbc:MultiplierFactorNumeric)\"> - %<xsl:value-of select=\"format-number(cbc:MultiplierFactorNumeric,'#.##0,##','tr')\"/></xsl:if></td><td class=\"sag\"><xsl:call-template name=\"tutar\"><xsl:with-param name=\"n\" select=\"cbc:Amount\"/></xsl:call-template></td></tr>\r\n" +
        " </xsl:for-each>\r\n" +
        " <xsl:for-each select=\"cac:AllowanceCharge[not(starts-with(cbc:AllowanceChargeReason,'HKS')) and normalize-space(cbc:AllowanceChargeReason) != '']\">\r\n" +
        "  <tr><td><xsl:choose><xsl:when test=\"cbc:ChargeIndicator='true'\">Artırım</xsl:when><xsl:otherwise>İskonto</xsl:otherwise></xsl:choose> - <xsl:value-of select=\"cbc:AllowanceChargeReason\"/><xsl:if test=\"normalize-space(cbc:MultiplierFactorNumeric)\"> (%<xsl:value-of select=\"format-number(cbc:MultiplierFactorNumeric * 100,'#.##0,##','tr')\"/>)</xsl:if></td><td class=\"sag\"><xsl:call-template name=\"tutar\"><xsl:with-param name=\"n\" select=\"cbc:Amount\"/></xsl:call-template></td></tr>\r\n" +
        " </xsl:for-each>\r\n" +
        " <xsl:for-each select=\"cac:WithholdingTaxTotal[1]/cac:TaxSubtotal[normalize-space(cbc:TaxableAmount)]\">\r\n" +
        "  <tr><td>Tevkifata Tabi İşlem Üzerinden Hesaplanan KDV</td><td class=\"sag\"><xsl:call-template name=\"tutar\"><xsl:with-param name=\"n\" select=\"cbc:TaxableAmount\"/></xsl:call-template></td></tr>\r\n" +
        " </xsl:for-each>\r\n" +
        " <xsl:for-each select=\"cac:Delivery/cac:Shipment/cbc:DeclaredCustomsValueAmount[normalize-space(.)]\">\r\n" +
        "  <tr><td>Toplam Beyan Edilen Kıymet Değeri</td><td class=\"sag\"><xsl:call-template name=\"tutar\"><xsl:with-param name=\"n\" select=\".\"/></xsl:call-template></td></tr>\r\n" +
        " </xsl:for-each>\r\n" +
        " <xsl:if test=\"cac:TaxTotal/cac:TaxSubtotal[cac:TaxCategory/cac:TaxScheme/cbc:TaxTypeCode='4171']\">\r\n" +
        "  <tr><td>Tevkifat Dahil Toplam</td><td class=\"sag\"><xsl:call-template name=\"tutar\"><xsl:with-param name=\"n\" select=\"cac:LegalMonetaryTotal/cbc:TaxInclusiveAmount\"/></xsl:call-template></td></tr>\r\n" +
        "  <tr><td>Tevkifat Hariç Toplam</td><td class=\"sag\"><xsl:call-template name=\"tutar\"><xsl:with-param name=\"n\" select=\"cac:LegalMonetaryTotal/cbc:PayableAmount\"/></xsl:call-template></td></tr>\r\n" +
        " </xsl:if>\r\n" +
        "</xsl:template>\r\n";

    /// <summary>
    /// Loads the embedded emblem once, on first use of Value, and keeps it as base64 for the data
    /// URI in StandardGib. The default Lazy mode runs the factory on one thread and caches its
    /// result. A thrown exception is cached as well, so a missing resource fails every later use
    /// the same way.
    /// </summary>
    public static readonly System.Lazy<string> GibEmblem = new(() =>
    {
        // A missing resource yields null, which becomes an InvalidOperationException with a fixed
        // code instead of failing later on a null stream.
        using var stream = typeof(XsltGenerator).Assembly.GetManifestResourceStream("BraviVo.Sablon.gib-amblem.jpg")
            ?? throw new InvalidOperationException("TEMPLATE_GIB_EMBLEM_MISSING");
        // Copied into memory because Convert.ToBase64String needs the whole byte array.
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        // The base64 text contains no line breaks, so the data URI stays on one line.
        return Convert.ToBase64String(memory.ToArray());
    });
}
