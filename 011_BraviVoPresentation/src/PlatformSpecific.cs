namespace BraviVo.Presentation;

using BraviVo.Core;

/// <summary>Plan durumlari.</summary>
public static class PlanStates
{
    /// <summary>Kapali sayilan plan durumlari.</summary>
    public static readonly IReadOnlySet<string> Closed = new HashSet<string>(StringComparer.Ordinal)
    {
        "complete", "partial", "failed", "cancelled",
    };
}

/// <summary>Verileri yalniz bellekte tutan uygulama deposu.</summary>
public sealed class InMemoryAppStore : IAppStore
{
    private readonly List<HistoryEvent> _events;
    private AppSettings _settings;
    private IReadOnlyList<JournalEntry> _journal;
    private readonly Dictionary<string, string> _planStates;

    /// <summary>Bos bir bellek deposu olusturur.</summary>
    /// <param name="status">Depo durum etiketi.</param>
    public InMemoryAppStore(string status = "store.memory")
    {
        _events = new List<HistoryEvent>();
        _settings = AppSettings.Default;
        Status = status;
        _journal = Array.Empty<JournalEntry>();
        // Ordinal comparison matches the closed-state set, so plan ids and states are matched
        // case-sensitively.
        _planStates = new Dictionary<string, string>(StringComparer.Ordinal);
    }

    /// <summary>Depo durum etiketi.</summary>
    public string Status { get; }

    /// <summary>Kayitli gecmis etkinlikleri dondurur.</summary>
    /// <returns>Gecmis etkinliklerin tumu, en yeni basta.</returns>
    public IReadOnlyList<HistoryEvent> LoadEvents()
    {
        // Returns a copy so callers cannot change the stored list or see later appends.
        return _events.ToArray();
    }

    /// <summary>Kaydi listenin basina ekler.</summary>
    /// <param name="historyEvent">Eklenmek istenen kayit.</param>
    public void AppendEvent(HistoryEvent historyEvent)
    {
        // Inserting at index zero keeps the newest event first, which is the order LoadEvents
        // promises.
        _events.Insert(0, historyEvent);
    }

    /// <summary>Gecmis etkinlikleri temizler.</summary>
    public void ClearEvents()
    {
        _events.Clear();
    }

    /// <summary>Kayitli ayarlari dondurur.</summary>
    /// <returns>Kaydedilmis ayar.</returns>
    public AppSettings LoadSettings()
    {
        return _settings;
    }

    /// <summary>Ayarlari bellekte saklar.</summary>
    /// <param name="settings">Yeni deger.</param>
    public void SaveSettings(AppSettings settings)
    {
        _settings = settings;
    }

    /// <summary>Planin durumunu kaydeder.</summary>
    /// <param name="plan">Kaydedilen plan.</param>
    /// <param name="state">Ilk durum.</param>
    public void RecordPlan(RepairPlan plan, string state)
    {
        // Recording the same plan again overwrites its state rather than failing.
        _planStates[plan.PlanId] = state;
    }

    /// <inheritdoc />
    public void RecordConsent(Consent consent)
    {
    }

    /// <summary>Eylemi journal'a ekler.</summary>
    /// <param name="entry">Yeni eylem.</param>
    public void RecordJournal(JournalEntry entry)
    {
        // The journal is replaced with the list returned by Append instead of being changed in
        // place.
        _journal = ActionJournal.Append(_journal, entry);
    }

    /// <summary>Bilinen bir planin durumunu degistirir.</summary>
    /// <param name="planId">Durumu degisen plan.</param>
    /// <param name="state">Yeni durum.</param>
    /// <exception cref="InvalidOperationException">Plan tanimsiz (PLAN_UNKNOWN).</exception>
    public void SetPlanState(string planId, string state)
    {
        // Only plans first stored by RecordPlan can change state; an unknown id throws instead of
        // silently adding a new plan.
        if (!_planStates.ContainsKey(planId))
        {
            throw new InvalidOperationException("PLAN_UNKNOWN");
        }

        _planStates[planId] = state;
    }

    /// <summary>Kapali olmayan ve journal'da yarida kalmis eylemi bulunan planlari bulur.</summary>
    /// <returns>Yarida kalmis plan kimlikleri.</returns>
    public IReadOnlyList<string> InterruptedPlanIds()
    {
        // A plan is reported when it has journal entries, is not in a closed state (or has no
        // recorded state at all), and recovery of its journal shows at least one interrupted
        // action. Distinct keeps each plan once even when it has many entries.
        return _journal
            .Select(e => e.PlanId)
            .Distinct()
            .Where(id => !_planStates.TryGetValue(id, out string? state) || !PlanStates.Closed.Contains(state))
            .Where(id => ActionJournal.Recover(_journal, id).Values.Any(v => v.Item1 == RepairResult.Interrupted))
            .ToArray();
    }
}
