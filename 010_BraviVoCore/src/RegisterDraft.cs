/*
 * Carries one register entry, and one import row whose draft may be null.
 */
namespace BraviVo.Core;

public sealed record RegisterDraft(
    string FirmName,
    string FirmVkn,
    RegisterKind Kind,
    string? ProviderCode,
    DateOnly ValidUntil,
    string? Owner,
    string? Note
)
{
    public string? ContactEmail { get; init; }
    public string? ContactPhone { get; init; }

    /// <summary>
    /// Only Kind is printed, so the firm and contact details stay out of the record's default text.
    /// </summary>
    public override string ToString() => $"RegisterDraft {{ Kind = {Kind} }}";
}

public sealed record ImportRow(
    int Line,
    ImportRowState State,
    string Reason,
    RegisterDraft? Draft
);
