namespace BraviVo.Core.InvoiceTemplates;

/// <summary>Scaling factors for a template's font size, line spacing and page
/// fit.</summary>
public static class TemplateScales
{
    /// <summary>The zoom of a page fit: Hafif 0.9, Sıkı 0.8, otherwise 1.</summary>
    public static double Zoom(TemplatePageFit fit) => fit switch { TemplatePageFit.Hafif => 0.9, TemplatePageFit.Siki => 0.8, _ => 1 };

    /// <summary>The font size a rendering uses. At Sıkı any size above Normal is
    /// reduced to Küçük.</summary>
    public static TemplateFontSize EffectiveFontSize(TemplateDefinition d) =>
        d.PageFit == TemplatePageFit.Siki && d.FontSize > TemplateFontSize.Normal ? TemplateFontSize.Kucuk : d.FontSize;

    /// <summary>The line spacing a rendering uses. Hafif tightens the chosen
    /// value by one step and Sıkı always uses Sık.</summary>
    public static TemplateLineSpacing EffectiveLineSpacing(TemplateDefinition d) => d.PageFit switch
    {
        TemplatePageFit.Hafif => d.LineSpacing == TemplateLineSpacing.Genis ? TemplateLineSpacing.Normal : TemplateLineSpacing.Sik,
        TemplatePageFit.Siki => TemplateLineSpacing.Sik,
        _ => d.LineSpacing,
    };

    /// <summary>
    /// Font scale per size; Normal and any unlisted value give 1.0. For example, Buyuk at 12px
    /// gives 13.8px.
    /// </summary>
    public static double FontFactor(TemplateFontSize size) => size switch
    {
        TemplateFontSize.Kucuk => 0.9,
        TemplateFontSize.Buyuk => 1.15,
        TemplateFontSize.CokBuyuk => 1.3,
        _ => 1.0,
    };

    /// <summary>Single line-height (unitless) per spacing choice.</summary>
    public static double LineHeight(TemplateLineSpacing spacing) => spacing switch
    {
        TemplateLineSpacing.Sik => 1.2,
        TemplateLineSpacing.Genis => 1.6,
        _ => 1.4,
    };

    /// <summary>Padding scale per spacing choice; Normal keeps the stock
    /// padding.</summary>
    public static double PaddingFactor(TemplateLineSpacing spacing) => spacing switch
    {
        TemplateLineSpacing.Sik => 0.7,
        TemplateLineSpacing.Genis => 1.4,
        _ => 1.0,
    };
}
