namespace BraviVo.Core.Calculations;

/// <summary>E-Dönüşüm yükümlülükleri — hangi belgeye tâbi, hangi tarihten. Saf, yan etkisiz.</summary>
/// <param name="Document">Belgenin adı (e-Fatura, e-Arşiv Fatura, e-Defter…).</param>
/// <param name="Status">Zorunlu / Gerekli değil / Opsiyonel / Uygulanamaz.</param>
/// <param name="From">Nereden itibaren — tarih varsa.</param>
/// <param name="Causes">Sebepler.</param>
public sealed record EDocumentDuty(string Document, DutyStatus Status, DateOnly? From, IReadOnlyList<DutyCause> Causes);

/// <summary>Kimin hangi e-dönüşüm belgesine tâbi olduğunu, profil ve kural girdilerinden türeten hesap.</summary>
public static class EDocumentCheck
{
    /// <summary>Ciro yılının hemen sonraki 1 Temmuz'u.</summary>
    public static DateOnly RevenueStart(int year) => new(year + 1, 7, 1);

    /// <summary>Yükümlülükleri değerlendirir. Anlaşılmayan bir belge yok — her biri ya "gerekli",
    /// ya "gerekli değil", ya "opsiyonel", ya da "bu duruma uygulanamaz".</summary>
    public static IReadOnlyList<EDocumentDuty> Evaluate(EDocumentProfile profile, EDocumentRules rules)
    {
        // — Bu seneden sonrası —
        var years = profile.Revenue.Where(r => r.Key >= rules.FromYear).OrderBy(r => r.Key).ToArray();
        var invoiceCauses = new List<DutyCause>();
        DateOnly? invoiceFrom = null;

        void Collect(DutyReason reason, decimal threshold, bool applies)
        {
            // A reason whose profile flag is off adds nothing, and it leaves invoiceFrom
            // untouched.
            if (!applies) return;
            foreach (var (y, rev) in years)
            {
                // Years are sorted ascending, so the first year at or above the threshold is the
                // earliest one. Equal to the threshold counts as crossing it.
                if (rev < threshold) continue;
                invoiceCauses.Add(new DutyCause(reason, y));
                var startYear = RevenueStart(y);
                // Each reason contributes at most one year, and the earliest start across reasons
                // wins. For example, revenue crossing in 2023 gives 1 July 2024, and online
                // crossing in 2022 gives 1 July 2023, so From is 1 July 2023.
                if (invoiceFrom is null || startYear < invoiceFrom) invoiceFrom = startYear;
                break;
            }
        }

        // Ciro: eşiği geçen ilk yıl.
        Collect(DutyReason.Revenue, rules.InvoiceThreshold, applies: true);
        // Çevrimiçi satış / emlak: ayrı eşik.
        Collect(DutyReason.OnlineRevenue, rules.OnlineThreshold, profile.OnlineSales);
        // Real estate or vehicle sales share the online threshold. If both flags are set and cross
        // in the same year, two causes are recorded with the same start.
        Collect(DutyReason.RealEstateRevenue, rules.OnlineThreshold, profile.RealEstateOrVehicles);
        // Ciroya bakılmaz — doğrudan e-fatura.
        foreach (var (applies, reason) in new[]
        {
            (profile.FuelOrExcise, DutyReason.FuelOrExcise), (profile.Produce, DutyReason.Produce),
            (profile.Hotel, DutyReason.Hotel), (profile.HealthSgk, DutyReason.HealthSgk),
            (profile.Charging, DutyReason.Charging),
        })
            if (applies) invoiceCauses.Add(new DutyCause(reason, null));

        // Every cause, dated or not, makes e-invoice required. The e-archive, e-ledger, dispatch
        // and producer receipt results all key off this flag.
        var invoiceDuty = invoiceCauses.Count > 0;

        // — e-Fatura —
        var einvoice = invoiceDuty
            ? new EDocumentDuty("e-Fatura", DutyStatus.Required,
                invoiceCauses.Any(c => c.Year is null) ? null : invoiceFrom, invoiceCauses)
            : new EDocumentDuty("e-Fatura", DutyStatus.NotRequired, null,
                [new DutyCause(DutyReason.BelowThreshold, null)]);

        // — e-Arşiv: e-Fatura mükellefleri e-Fatura tarihiyle, küçük işletmeler tarihsiz,
        //   diğerleri kuralın tarihinden. —
        var earchive = invoiceDuty
            ? new EDocumentDuty("e-Arşiv Fatura", DutyStatus.Required, einvoice.From,
                [new DutyCause(DutyReason.InvoiceUser, null)])
            : profile.Books is Bookkeeping.Business or Bookkeeping.Simple
                ? new EDocumentDuty("e-Arşiv Fatura", DutyStatus.Required, null,
                    [new DutyCause(DutyReason.SmallBusinessArchive, null)])
                : new EDocumentDuty("e-Arşiv Fatura", DutyStatus.Required, rules.ArchiveAllFrom,
                    [new DutyCause(DutyReason.AllInvoicesArchive, null)]);

        // — e-Defter: bilanço, bağımsız denetim veya e-Fatura yükümlülüğü; tarih yalnız bilançoda. —
        var ledgerCauses = new List<DutyCause>();
        // Only the balance sheet cause carries a date. Audited or invoice-driven ledgers stay
        // undated unless the books are Balance.
        if (profile.Books == Bookkeeping.Balance) ledgerCauses.Add(new DutyCause(DutyReason.BalanceSheet, null));
        if (profile.Audited) ledgerCauses.Add(new DutyCause(DutyReason.Audited, null));
        if (invoiceDuty) ledgerCauses.Add(new DutyCause(DutyReason.InvoiceDuty, null));
        var ledger = ledgerCauses.Count > 0
            ? new EDocumentDuty("e-Defter", DutyStatus.Required,
                profile.Books == Bookkeeping.Balance ? rules.BalanceLedgerFrom : null, ledgerCauses)
            : new EDocumentDuty("e-Defter", DutyStatus.NotRequired, null, []);

        // — e-İrsaliye: ciro eşiği (yalnız e-Fatura mükellefinde), akaryakıt/tarım ürünü,
        //   demir-çelik (basit usul hariç). Tarih yalnız tek sebep varsa. —
        var dispatchCauses = new List<DutyCause>();
        DateOnly? dispatchFrom = null;
        // The dispatch revenue threshold counts only for e-invoice users, so a high turnover
        // without an invoice duty adds no cause here.
        if (invoiceDuty)
        {
            foreach (var (y, rev) in years)
            {
                if (rev < rules.DispatchThreshold) continue;
                dispatchCauses.Add(new DutyCause(DutyReason.DispatchRevenue, y));
                dispatchFrom = RevenueStart(y);
                break;
            }
        }
        if (profile.FuelOrExcise || profile.Produce) dispatchCauses.Add(new DutyCause(DutyReason.DispatchActivity, null));
        // Iron and steel requires e-dispatch except under simple bookkeeping.
        if (profile.IronSteel && profile.Books != Bookkeeping.Simple)
            dispatchCauses.Add(new DutyCause(DutyReason.IronSteel, null));
        // A date is given only when exactly one cause exists. With an activity cause alongside the
        // revenue cause, From is null even though dispatchFrom was set.
        var dispatch = dispatchCauses.Count > 0
            ? new EDocumentDuty("e-İrsaliye", DutyStatus.Required,
                dispatchCauses.Count == 1 ? dispatchFrom : null, dispatchCauses)
            : new EDocumentDuty("e-İrsaliye", DutyStatus.NotRequired, null, []);

        // — e-Serbest Meslek Makbuzu, e-Müstahsil Makbuzu: tarih yok. —
        var freelance = profile.Books == Bookkeeping.Freelance
            ? new EDocumentDuty("e-Serbest Meslek Makbuzu", DutyStatus.Required, null, [new DutyCause(DutyReason.Freelance, null)])
            : new EDocumentDuty("e-Serbest Meslek Makbuzu", DutyStatus.NotApplicable, null, [new DutyCause(DutyReason.NotFreelance, null)]);
        // Producer receipts are Required when the business has an e-invoice duty or sells produce,
        // Optional otherwise. NotApplicable only means the profile issues no such receipts.
        var receipt = !profile.ProducerReceipts
            ? new EDocumentDuty("e-Müstahsil Makbuzu", DutyStatus.NotApplicable, null, [new DutyCause(DutyReason.NoReceipts, null)])
            : invoiceDuty || profile.Produce
                ? new EDocumentDuty("e-Müstahsil Makbuzu", DutyStatus.Required, null, [new DutyCause(DutyReason.ProducerReceipts, null)])
                : new EDocumentDuty("e-Müstahsil Makbuzu", DutyStatus.Optional, null, [new DutyCause(DutyReason.ProducerOptional, null)]);

        // The order is fixed, and all six documents are always returned, each with some status.
        return [einvoice, earchive, ledger, dispatch, freelance, receipt];
    }
}
