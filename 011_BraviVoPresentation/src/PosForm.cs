/*
 * Computes POS card-payment deductions. It validates the amount and the commission percentage, and
 * can add the year's BSMV rate on top of the commission. It works either forward from the amount
 * charged to the card or backward from the amount that should reach the account. CreateInputs
 * defines the fields that Calculate reads back by key ("tutar", "tur", "oran", "bsmv"), so a key
 * renamed in one place must be renamed in the other. Calculate returns the result rows, any
 * prompts as notes, the parameters used, the Method text and the year's POS sources.
 */
using BraviVo.Core.Calculations;
using BraviVo.Presentation.ViewModels;

namespace BraviVo.Presentation;

/// <summary>
/// POS komisyonu: banka komisyonu ve BSMV kesintisi, hesaba geçen tutar.
/// </summary>
public sealed class PosForm : TaxFormCalculator
{
    /// <summary>
    /// Returned with every result whatever the input, as the explanation of both directions of the
    /// calculation and of the BSMV toggle.
    /// </summary>
    private static readonly IReadOnlyList<string> Method =
    [
        "Komisyon = çekilen tutar × komisyon oranı; BSMV = komisyon × %5; hesaba geçen = çekilen tutar − komisyon − BSMV.",
        "Hesaba geçmesi istenen tutardan çekilecek tutara: tutar ÷ (1 − komisyon oranı × (1 + BSMV oranı)).",
        "BSMV'yi banka öder; çoğu banka onu komisyona ekleyerek işyerine yansıtır. Bankanız yansıtmıyorsa kutucuğu kaldırın.",
    ];

    public override string Key => "pos";
    public override string Name => "POS komisyonu";
    public override string Description => "Komisyon, BSMV ve hesaba geçen";

    public override string Subtitle =>
        "Bankanızın komisyon oranını yazın; hesaba geçecek tutar ya da müşteriden çekilmesi gereken tutar hesaplanır.";

    public override string Scope =>
        "Komisyon oranı bankaya, taksit sayısına ve valöre göre değişir; oranı bankanızın sözleşmesinden veya ekstresinden alın. Komisyonu müşteriye yansıtırsanız yansıtılan tutar satışın KDV matrahına girer.";

    protected override string FileStem => "POS komisyonu";

    public override IReadOnlyList<FormInputViewModel> CreateInputs(CalculationCatalog catalog, DateOnly today) =>
    [
        TaxYearInput(catalog, today.Year),
        new AmountInputViewModel("tutar", "Tutar", "₺"),
        new ChoiceInputViewModel("tur", "Yazılan tutar",
        [
            new FormChoice("cekilen", "Karttan çekilen tutar"),
            new FormChoice("hesaba", "Hesaba geçmesi istenen tutar"),
        ]),
        new AmountInputViewModel("oran", "Komisyon oranı", "%") { Hint = "Örneğin 2,49" },
        new ToggleInputViewModel("bsmv", "Banka BSMV'yi komisyona ekliyor", true),
    ];

    public override FormResult Calculate(FormInputs inputs, CalculationCatalog catalog)
    {
        var year = YearOf(inputs, catalog);
        // With the toggle off the BSMV rate is zero, which also drops the BSMV row below and makes
        // the BSMV parameter line read "hesaba katılmadı".
        var bsmvRate = inputs.IsOn("bsmv") ? year.BankTransactionTax : 0;
        var notes = new List<string>();
        var rows = new List<FormLine>();

        var rateField = inputs.Amount("oran");
        var amount = AmountOrNote(inputs.Amount("tutar"), notes);

        decimal? rate = null;
        // The percentage must be strictly between 0 and 50. An invalid entry, or one outside that
        // range, adds the prompt even when no amount is given. An empty field prompts only once an
        // amount exists, and with both fields empty no rate prompt is added here. Example: 2,49
        // becomes a rate of 0.0249.
        if (!rateField.IsValid || (!rateField.IsEmpty && rateField.Value is <= 0 or >= 50))
        {
            notes.Add("Komisyon oranını yüzde olarak yazın (örneğin 2,49).");
        }
        else if (!rateField.IsEmpty)
        {
            rate = rateField.Value / 100m;
        }
        else if (amount is not null)
        {
            notes.Add("Komisyon oranını yüzde olarak yazın (örneğin 2,49).");
        }

        if (amount is { } value && rate is { } commissionRate)
        {
            // When the typed amount is what should reach the account, the charged amount is
            // derived from it and becomes the emphasized row; otherwise the deposited row is
            // emphasized.
            var deducted = inputs.Selected("tur") == "hesaba";
            var calculated = deducted
                ? TaxCalculators.PosFromDeposited(value, commissionRate, bsmvRate)
                : TaxCalculators.PosFromCharged(value, commissionRate, bsmvRate);

            rows.Add(FormLine.Money("Karttan çekilen tutar", calculated.Charged, strong: deducted));
            rows.Add(FormLine.Money($"Banka komisyonu (%{CalculationTexts.Number(commissionRate * 100m)})", calculated.Commission));
            if (bsmvRate > 0)
            {
                rows.Add(FormLine.Money($"BSMV (komisyonun {Rate(bsmvRate)})", calculated.BankTax));
            }
            rows.Add(FormLine.Money("Toplam kesinti", calculated.Commission + calculated.BankTax));
            rows.Add(FormLine.Money("Hesaba geçen", calculated.Deposited, strong: !deducted));

            // Working backward can produce a deposited amount that differs from the rounded input,
            // so the deposited figure actually produced is reported in a note.
            if (deducted && calculated.Deposited != Amounts.Round(value))
            {
                notes.Add(CalculationTexts.RoundingNote(calculated.Deposited));
            }
        }

        var parameters = new List<ParameterLine>
        {
            YearLine(year),
            new("BSMV", bsmvRate > 0
                ? $"komisyonun {Rate(bsmvRate)} (6802 md. 33, BKK 98/11591)"
                : "hesaba katılmadı"),
            new("Satışın KDV'si", "komisyon düşülmeden satış bedelinin tamamı üzerinden; komisyon KDV'den istisna (KDVK 17/4-e)"),
        };

        return new(rows, notes, parameters, Method, year.Sources.Pos);
    }
}
