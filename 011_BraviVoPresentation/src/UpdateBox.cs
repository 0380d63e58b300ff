/*
 * Builds an immutable view model for an update card from an UpdateView. Build normalizes the
 * state, fills the state's text templates with named arguments, picks buttons per state, computes
 * download progress and trims release notes for either the top strip or the settings page. Button
 * commands come from the caller's callback, and a button is left out when that callback returns
 * null. The computed properties derive the icon, style flags and accessibility text from the
 * fields Build sets.
 */
using System.Windows.Input;

using BraviVo.Esitleme;

namespace BraviVo.Presentation;

/// <summary>
/// Güncelleme kutusunun veri modeli. State ekranı, Kind biçimi (bilgi/uyarı/başarı/hata),
/// Buttons kullanıcının seçenekleridir. Progress yalnız "indiriliyor" anında dolar.
/// </summary>
public sealed record UpdateBox(
    string State,
    string Kind,
    string Title,
    string? Text,
    IReadOnlyList<UpdateBoxButton> Buttons,
    double? Progress,
    IReadOnlyList<ReleaseNoteSection> Notes,
    IReadOnlyList<ReleaseNoteItem> StripNotes,
    string? ShowAllLabel)
{
    /// <summary>Ayarlarda sürüm notunda gösterilecek en çok madde.</summary>
    public const int SettingsNotes = 6;

    /// <summary>Üst şeritte gösterilecek en çok madde.</summary>
    public const int StripNoteCount = 3;

    /// <summary>
    /// Kartı durumdan kurar. <paramref name="strip"/> üst şerit içindir: en çok üç madde
    /// ve ek olarak "Daha sonra" düğmesi. Biçim yalnız durumundan türer.
    /// <paramref name="showAllNotes"/> ayarlardaki altı madde sınırına takılan sürüm notunu
    /// tamamen açar; üst şerit her zaman en çok üç madde gösterir.
    /// </summary>
    public static UpdateBox Build(UpdateView view, bool strip, Func<UpdateAction, ICommand?> commands, bool showAllNotes = false, ICommand? showAll = null)
    {
        // An unknown state is replaced by "guncel", so the indexer below only receives a key that
        // was already checked or that fallback.
        string state = SharedScreenTexts.States.ContainsKey(view.State)
            ? view.State
            : "guncel";
        SharedScreenTexts.StateText text = SharedScreenTexts.States[state];

        // These are the named arguments for Fill. A missing version becomes empty text and a
        // missing date becomes a dash.
        var args = new List<(string Name, string Value)>
        {
            ("urun", view.Product),
            ("surum", view.NewVersion ?? ""),
            ("tarih", view.NewDate ?? "—"),
        };

        string title = text.Title;
        string? lead = text.Text;

        switch (state)
        {
            case "kuruluyor":
                lead = text.TextDesktop;
                break;
            // With no release date, the exact sentence carrying {tarih} is removed instead of
            // showing a dash. The removal is an ordinal match that includes the trailing space.
            case "yeni" when view.NewDate is null && lead is not null:
                lead = lead.Replace("Yayın tarihi {tarih}. ", "", StringComparison.Ordinal);
                break;
            case "indiriliyor":
                long? total = view.Total;
                // For 250 of 1000 bytes this gives 0.25, shown as "%25". An unknown or zero total
                // gives 0, and Clamp caps over-reported byte counts at 1.
                double pct = total is > 0 && view.Downloaded is long d
                    ? Math.Clamp((double)d / (long)total, 0, 1) : 0;
                args.Add(("yuzde", "%" + Math.Round(pct * 100, MidpointRounding.AwayFromZero)));
                args.Add(("inen", SharedScreenTexts.Bytes(view.Downloaded ?? 0)));
                args.Add(("toplam", total is > 0 ? SharedScreenTexts.Bytes((long)total) : "—"));
                break;
            case "izin":
                args.Add(("veri", BehaviourTexts.Outgoing[0]));
                break;
            case "hata":
                // A null or unlisted error type falls back to the "denetim" entry. A
                // caller-supplied ErrorText replaces only the template text, not the title.
                var (tTitle, tText) = SharedScreenTexts.Errors.TryGetValue(view.ErrorType ?? "", out var hata)
                    ? hata
                    : SharedScreenTexts.Errors["denetim"];
                title = tTitle;
                lead = view.ErrorText ?? tText;
                break;
        }

        title = SharedScreenTexts.Fill(title, [.. args]);
        // TextOverride replaces the lead as is, without Fill. A non-empty view.Lead is then
        // appended on a new line, or becomes the whole lead when there is none.
        lead = view.TextOverride ?? (lead is null ? null : SharedScreenTexts.Fill(lead, [.. args]).Trim());
        if (view.Lead is { Length: > 0 } r)
            lead = lead is null ? r : lead + "\n" + r;

        var buttons = new List<UpdateBoxButton>();
        // Buttons are added in display order. In "yeni", "Daha sonra" appears only on the strip.
        switch (state)
        {
            case "izin":
                Add(UpdateAction.ConsentYes, "Evet, denetle", UpdateButtonStyle.Primary);
                Add(UpdateAction.ConsentNo, "Hayır", UpdateButtonStyle.Secondary);
                Add(UpdateAction.Notice, "Aydınlatma metni", UpdateButtonStyle.Subtle);
                break;
            case "yeni":
                Add(UpdateAction.InstallNow, "Şimdi güncelle", UpdateButtonStyle.Primary, "indir");
                if (strip)
                    Add(UpdateAction.Later, "Daha sonra", UpdateButtonStyle.Subtle);
                break;
            case "indiriliyor":
                Add(UpdateAction.Cancel, "Vazgeç", UpdateButtonStyle.Secondary);
                break;
            case "hata":
                Add(UpdateAction.Retry, "Tekrar dene", UpdateButtonStyle.Secondary);
                Add(UpdateAction.Report, "Sorun bildir", UpdateButtonStyle.Subtle);
                break;
        }

        // This is the same ratio as pct, kept as a 0–1 fraction. Outside "indiriliyor" it stays
        // null, which hides the bar.
        double? progress = state == "indiriliyor"
            ? view.Total is > 0 && view.Downloaded is long done
                ? Math.Clamp((double)done / (double)(long)view.Total, 0, 1)
                : null
            : null;
        if (state == "indiriliyor" && progress == null)
            progress = 0; // boyut henüz bilinmiyor — ilerleme yalnız boyut varken dolar

        IReadOnlyList<ReleaseNoteSection> notes = [];
        IReadOnlyList<ReleaseNoteItem> strip_notes = [];
        string? more = null;
        // Notes are filled only in "yeni" and only when the view carries notes. Otherwise both
        // lists stay empty and no label is set.
        if (state == "yeni" && view.Notes is { } release)
        {
            ReleaseNotes mine = release.ForDesktop();
            if (strip)
            {
                var take = new List<ReleaseNoteItem>();
                take.AddRange(mine.Items.Take(StripNoteCount));
                strip_notes = [.. take];
            }
            else
            {
                int all = mine.Items.Count();
                // Example with budget 6 and sections of 4 and 5 items: the first is kept whole,
                // the second is cut to 2, and any later section is skipped by the break.
                int budget = showAllNotes ? int.MaxValue : SettingsNotes;
                var keep = new List<ReleaseNoteSection>();
                foreach (ReleaseNoteSection section in mine.Sections)
                {
                    if (budget <= 0) break;
                    ReleaseNoteItem[] items = [.. section.Items.Take(budget)];
                    budget -= items.Length;
                    keep.Add(section with { Items = items });
                }
                notes = keep;
                // The label counts every desktop item, e.g. "Tümünü göster (9)", not just the ones
                // kept.
                if (!showAllNotes && all > SettingsNotes)
                    more = $"Tümünü göster ({all})";
            }
        }

        // A whitespace-only lead becomes null, so HasText is false and AutomationName uses the
        // title alone.
        return new UpdateBox(state, text.Kind, title,
            string.IsNullOrWhiteSpace(lead) ? null : lead, buttons, progress, notes, strip_notes, more)
        { ShowAllCommand = showAll };

        // Asks the callback for each action's command. A null command means that action is
        // unavailable and no button is added.
        void Add(UpdateAction action, string label, UpdateButtonStyle style, string? icon = null)
        {
            ICommand? command = commands(action);
            if (command != null)
                buttons.Add(new UpdateBoxButton(action, label, style, command, icon));
        }
    }

    /// <summary>Kartın üst şeritte gösterilip gösterilmediği: izin, yeni, hazır, kapanışta, ertelendi, geri alındı ve denetim dışındaki hatalar.</summary>
    public static bool ShowsOnStrip(string state, string? errorType) =>
        state is "izin" or "yeni"
            or "hazir" or "kapanista"
            or "ertelendi" or "geri_alindi"
        || (state == "hata" && errorType is not (null or "denetim"));

    /// <summary>
    /// Any kind other than "basari" or "bilgi", including "hata", uses the warning icon.
    /// </summary>
    public string IconKey => Kind switch
    {
        "basari" => "onay-daire",
        "bilgi" => "bilgi",
        _ => "uyari",
    };

    public bool IsSuccess => Kind == "basari";
    public bool IsWarning => Kind == "uyari";
    public bool IsError => Kind == "hata";
    public bool HasText => !string.IsNullOrEmpty(Text);
    public bool HasButtons => Buttons.Count > 0;

    /// <summary>Çubuk yüzde 0–100.</summary>
    public double ProgressValue => (Progress ?? 0) * 100;

    /// <summary>Ayarlardaki sürüm notu bölümleri.</summary>
    public bool HasNotes => Notes.Count > 0;

    /// <summary>Üst şeridin sürüm notu maddeleri.</summary>
    public bool HasStripNotes => StripNotes.Count > 0;

    /// <summary>Ayarlarda <see cref="SettingsNotes"/> maddede kesilen sürüm notu — "Tümünü göster".</summary>
    public bool HasShowAll => ShowAllLabel is not null;
    public ICommand? ShowAllCommand { get; init; }

    /// <summary>
    /// These two states have no buttons in Build, so the card shows only its text while busy.
    /// </summary>
    public bool IsBusy => State is "denetleniyor" or "kuruluyor";

    /// <summary>
    /// This is read by accessibility tools, which get the title and body text joined by a space.
    /// </summary>
    public string AutomationName => HasText ? $"{Title} {Text}" : Title;
}
