namespace BraviVo.Core.InvoiceTemplates;

/// <summary>The document canvases a template can be customized for. EArsiv is
/// a legacy selection that is normalised to EFatura; only the previews still
/// list it.</summary>
public static class DocumentKinds
{
    /// <summary>
    /// Only EArsiv maps to EFatura; all other kinds pass through unchanged.
    /// </summary>
    public static DocumentKind Normalize(DocumentKind kind) => kind == DocumentKind.EArsiv ? DocumentKind.EFatura : kind;

    public static bool IsLegacy(DocumentKind kind) => kind == DocumentKind.EArsiv;

    /// <summary>
    /// Selectable kinds exclude EArsiv.
    /// </summary>
    public static IReadOnlyList<DocumentKind> Current { get; } = [DocumentKind.EFatura, DocumentKind.EArsivInternet, DocumentKind.EIrsaliye];

    /// <summary>
    /// Previews list EArsiv too, so legacy templates can still be shown.
    /// </summary>
    public static IReadOnlyList<DocumentKind> Previews { get; } = [DocumentKind.EFatura, DocumentKind.EArsiv, DocumentKind.EArsivInternet, DocumentKind.EIrsaliye];
}
