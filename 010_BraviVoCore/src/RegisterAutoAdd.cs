using System.Linq;

namespace BraviVo.Core;

/// <summary>
/// Takılan kartın deftere kendiliğinden eklenip eklenmeyeceğine karar verir.
/// Bu dosya hiçbir şey eklemez, göstermez ve yazmaz — yalnız "aynı kart",
/// "yenileme" ve "yeni kart" durumlarını ayırır.
/// </summary>
public static class RegisterAutoAdd
{
    /// <summary>
    /// Consent and the auto-add setting are checked before the declined list, so a switched-off
    /// feature reports Off even for a declined card.
    /// </summary>
    public static AutoAddDecision Decide(
        RegisterCardReading card,
        IReadOnlyCollection<RegisterRecord> records,
        IReadOnlySet<string> declined,
        bool consent,
        bool autoAdd) =>
        !consent || !autoAdd
            ? new(AutoAddAction.Off, card, null)
            : declined.Contains(card.SerialHash)
                ? new(AutoAddAction.Ignored, card, null)
                : RegisterRules.Match(card, records) switch
                {
                    { Kind: CardMatchKind.Known } match =>
                        new(AutoAddAction.None, card, match.Record),
                    { Kind: CardMatchKind.Renewal } match =>
                        new(AutoAddAction.Renew, card, match.Record),
                    _ => new(AutoAddAction.Add, card, null),
                };

    /// <summary>Eklenecek kaydın firması. Eskisi firmalıysa onu verir; değilse aynı kişinin firmalısı; değilse mali mühürdeki unvan; o da yoksa atanmamış.</summary>
    public static string? FirmFor(
        AutoAddDecision decision,
        string? certificateFirm,
        IReadOnlyCollection<RegisterRecord> records)
    {
        // The older record's firm is kept on renewal so the new record stays under the same firm.
        if (decision.Older is { IsFirmAssigned: true } older)
        {
            return older.FirmName;
        }

        // Among the holder's firm-assigned records, the most recently updated one supplies the
        // firm.
        if (decision.Reading.HolderHash is { } holder &&
            records
                .Where(r => r.HolderHash == holder && r.IsFirmAssigned)
                .OrderByDescending(r => r.UpdatedAt)
                .FirstOrDefault() is { } sibling)
        {
            return sibling.FirmName;
        }

        // Only a financial seal carries a usable organisation name; the name is cleaned and capped
        // at 160 characters.
        if (decision.Reading.Kind == RegisterKind.MaliMuhur &&
            CertificateSubject.CleanName(certificateFirm, RegisterRecord.MaxFirmName) is { } named)
        {
            return named;
        }

        return RegisterRecord.UnassignedFirm;
    }
}
