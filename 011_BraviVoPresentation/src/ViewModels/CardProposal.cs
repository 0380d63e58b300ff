using BraviVo.Core;

namespace BraviVo.Presentation.ViewModels;

/// <summary>
/// What a card seen at the machine amounts to against the office's register: a new card
/// to add, or a likely renewal of an existing record.
/// </summary>
public sealed record CardProposal(
    CardMatchKind Kind,
    RegisterCardReading Reading,
    RegisterRecord? Older,
    string? HolderHint)
{
    /// <summary>New to the office's book.</summary>
    public bool IsNew => Kind == CardMatchKind.New;

    /// <summary>A likely renewal with its predecessor.</summary>
    public bool IsRenewal => Kind == CardMatchKind.Renewal;

    /// <summary>Banner heading — distinguishes a renewal from a card simply offered for the book.</summary>
    public string Title => IsRenewal
        ? "Bu kart defterdeki bir kaydın yenilenmiş hali gibi görünüyor"
        : "Deftere ekle?";

    /// <summary>The question, naming the firm — and, for a renewal, the record being renewed.</summary>
    public string Text => IsRenewal && Older is not null
        ? CertificateTexts.RenewalText(Older, Reading.ValidUntil)
        : CertificateTexts.NewCardText(
            Reading.Kind,
            RegisterProviders.DisplayName(Reading.Kind, Reading.ProviderCode),
            Reading.ValidUntil,
            HolderHint);
}
