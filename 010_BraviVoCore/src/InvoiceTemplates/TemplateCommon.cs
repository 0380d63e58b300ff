/*
 * Closed option sets for invoice templates: sections, visual style, font family, font size, line
 * spacing and one-page fitting. Because each is an enum, settings can only take the listed values.
 */
namespace BraviVo.Core.InvoiceTemplates;

public enum TemplateSection { Totals, Banks, Notes }

public enum TemplateStyle { Sade, Kurumsal, ModernSerit, KlasikCerceve, Kompakt, Standart }

/// <summary>Kapalı font ailesi — serbest isim/URL yok.</summary>
public enum TemplateFont
{
    /// <summary>
    /// Varsayilan is the first member, so an unset TemplateFont field holds it.
    /// </summary>
    Varsayilan, Sans, Serif,
    Tahoma, Arial, Calibri, SegoeUI, Verdana, TrebuchetMS,
    Georgia, TimesNewRoman, Cambria, Garamond,
    CourierNew, Consolas,
    LiberationSans, NotoSerif,
}

public enum TemplateFontSize { Kucuk, Normal, Buyuk, CokBuyuk }
public enum TemplateLineSpacing { Sik, Normal, Genis }

/// <summary>1 sayfaya sığdırma seçenekleri.</summary>
public enum TemplatePageFit { Kapali, Hafif, Siki }
