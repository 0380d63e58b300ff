using System.Linq;

namespace BraviVo.Core;

/// <summary>
/// Sertifika defteri kuralları: kalan gün, durum, takılan kartın eşleştirilmesi
/// ve gösterilecek süre uyarıları.
/// </summary>
public static class RegisterRules
{
    /// <summary>
    /// Süresi dolmuş kayıtlar için kullanılan eşik değeri.
    /// </summary>
    public const int ExpiredThreshold = -1;

    /// <summary>
    /// Counts calendar days by day number, so 10 March to 13 March gives 3; a past date gives a
    /// negative value and the same day gives 0.
    /// </summary>
    public static int DaysLeft(DateOnly validUntil, DateOnly today) =>
        validUntil.DayNumber - today.DayNumber;

    /// <summary>
    /// Checks run from tightest to loosest, so urgent must be checked before approaching; 0 days
    /// left is still Acil, not Doldu.
    /// </summary>
    public static RegisterStatus Status(int daysLeft, RegisterThresholds thresholds) =>
        daysLeft < 0 ? RegisterStatus.Doldu
        : daysLeft <= thresholds.UrgentDays ? RegisterStatus.Acil
        : daysLeft <= thresholds.ApproachingDays ? RegisterStatus.Yaklasiyor
        : RegisterStatus.Gecerli;

    public static RegisterStatus Status(RegisterRecord record, DateOnly today, RegisterThresholds thresholds) =>
        Status(DaysLeft(record.ValidUntil, today), thresholds);

    /// <summary>
    /// Türkiye saat diliminde takvim günü. Sistem dilimine bırakılırsa gece
    /// yarısında sayı bir gün atlayabilirdi.
    /// </summary>
    public static DateOnly TurkeyDate(DateTimeOffset instant) =>
        DateOnly.FromDateTime(instant.ToOffset(ExportFileName.TurkeyOffset).DateTime);


    /// <summary>Takılan kartın kayıtlarla ilişkisi.</summary>
    public static CardMatch Match(RegisterCardReading card, IEnumerable<RegisterRecord> records)
    {
        // KEP records never come from a card, so a KEP reading is treated as a caller error rather
        // than matched.
        if (card.Kind == RegisterKind.Kep)
        {
            throw new ArgumentException("KEP_NOT_FROM_CARD", nameof(card));
        }

        // Materialises the sequence once, because it is scanned twice below.
        var all = records as IReadOnlyCollection<RegisterRecord> ?? records.ToArray();

        // 1) Aynı kart: aynı seri — aynı kayıt. Her zaman her şeyden üstün.
        var same = all.FirstOrDefault(r =>
            r.SerialHash is not null &&
            string.Equals(r.SerialHash, card.SerialHash, StringComparison.Ordinal));
        // A matching serial wins even over an expired or inactive record, so the same card is
        // never offered as a renewal of itself.
        if (same is not null)
        {
            return new(CardMatchKind.Known, same);
        }

        // 2) Yenileme: etkin kayıt, aynı tür, aynı sahip, aynı sağlayıcı ve
        //    kayıttan daha uzun geçerli kart. Birden çoksa en geç biteni seçilir.
        if (card.HolderHash is { Length: > 0 } holder)
        {
            // Provider codes go through CodeFor on both sides so differently stored codes for one
            // provider still compare equal; the strict date check keeps an older or same-dated
            // card from counting as a renewal.
            var renewal = all
                .Where(r =>
                    r.IsActive &&
                    r.Kind == card.Kind &&
                    string.Equals(r.HolderHash, holder, StringComparison.Ordinal) &&
                    string.Equals(
                        RegisterProviders.CodeFor(r.Kind, r.ProviderCode),
                        RegisterProviders.CodeFor(card.Kind, card.ProviderCode),
                        StringComparison.Ordinal) &&
                    r.ValidUntil < card.ValidUntil)
                .OrderByDescending(r => r.ValidUntil)
                .ThenByDescending(r => r.UpdatedAt)
                .FirstOrDefault();

            // Without a holder digest no renewal is possible, so an unidentified holder always
            // falls through to New.
            if (renewal is not null)
            {
                return new(CardMatchKind.Renewal, renewal);
            }
        }

        return new(CardMatchKind.New, null);
    }

    /// <summary>
    /// Bir gün için bugün gösterilecek en sıkı eşik; henüz hiçbirine girmemişse null.
    /// Dolan kayıt -1 döner (süresi geçmiş).
    /// </summary>
    public static int? Threshold(int daysLeft, RegisterThresholds thresholds)
    {
        // Expired records skip the notice list and always report -1, whatever NoticeDays contains.
        if (daysLeft < 0)
        {
            return ExpiredThreshold;
        }

        int? best = null;
        // Picks the smallest configured day count that still covers daysLeft: with NoticeDays 30,
        // 7 and 1 and 5 days left, the result is 7.
        foreach (var threshold in thresholds.NoticeDays)
        {
            if (daysLeft <= threshold && (best is null || threshold < best))
            {
                best = threshold;
            }
        }

        return best;
    }

    /// <summary>
    /// Şimdi gösterilecek uyarılar. Her kayıt için yalnız en sıkı eşik sorulur;
    /// aynı ya da daha sıkı bir eşikte zaten gösterilmiş olan tekrar gelmez.
    /// </summary>
    public static IReadOnlyList<DueNotice> DueNotices(
        IEnumerable<RegisterRecord> records,
        DateOnly today,
        RegisterThresholds thresholds,
        IEnumerable<NoticeMark> sent)
    {
        // Marks are keyed by record and end date, so a renewed record with a new ValidUntil starts
        // with no marks and is warned again.
        var alreadySeen = sent.ToLookup(
            m => (m.RecordId, m.ValidUntil));

        var due = new List<DueNotice>();
        foreach (var record in records.Where(r => r.IsActive))
        {
            var daysLeft = DaysLeft(record.ValidUntil, today);
            if (Threshold(daysLeft, thresholds) is not { } threshold)
            {
                continue;
            }

            var keyed = alreadySeen[(record.Id, record.ValidUntil)];
            // Skips when a mark at this threshold or a tighter one exists; -1 is below every day
            // count, so after an expiry notice nothing further is shown for that end date.
            if (keyed.Any(m => m.Threshold <= threshold))
            {
                continue;
            }

            due.Add(new(record, threshold, daysLeft));
        }

        // Soonest first, with the ordinal id as a tie-breaker so the order is stable between runs.
        return due
            .OrderBy(d => d.DaysLeft)
            .ThenBy(d => d.Record.Id, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>Gösterilen uyarılar sorulmuş sayılır.</summary>
    public static IReadOnlyList<NoticeMark> Marks(IEnumerable<DueNotice> due) =>
        due.Select(d => new NoticeMark(d.Record.Id, d.Record.ValidUntil, d.Threshold)).ToArray();

    /// <summary>Bildirim gövdesi; eşiğe göre sayılar. Uyarı yoksa null.</summary>
    public static string? NoticeText(IReadOnlyList<DueNotice> due)
    {
        if (due.Count == 0)
        {
            return null;
        }

        var parts = new List<string>();

        // Expired notices are counted apart because their threshold is -1, not a day count to
        // print.
        var expired = due.Count(d => d.Threshold == ExpiredThreshold);
        if (expired > 0)
        {
            parts.Add($"{expired} sertifikanın süresi doldu.");
        }

        // Each threshold group becomes one sentence, tightest first: two at 7 and one at 30 give
        // "2 … 7 gün …" then "1 … 30 gün …".
        foreach (var group in due.Where(d => d.Threshold != ExpiredThreshold)
                                 .GroupBy(d => d.Threshold)
                                 .OrderBy(g => g.Key))
        {
            parts.Add($"{group.Count()} sertifikanın süresi {group.Key} gün içinde doluyor.");
        }

        return string.Join(" ", parts);
    }
}
