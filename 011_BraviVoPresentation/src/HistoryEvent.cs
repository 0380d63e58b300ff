using BraviVo.Core;
using BraviVo.Esitleme;

namespace BraviVo.Presentation;

/// <summary>A single line in the installation history. Immutable once created.</summary>
/// <param name="At">When it happened, in UTC. Displayed in Europe/Istanbul.</param>
/// <param name="Code">Short stable identifier, e.g. "scan.done".</param>
/// <param name="Text">The sentence describing the event.</param>
/// <param name="Kind">The category shown on the badge in the History page.</param>
public sealed record HistoryEvent(
    DateTimeOffset At,
    string Code,
    string Text,
    EventKind Kind,
    bool IsDemo)
{
    /// <summary>Date-and-time string in the site time zone, prefixed with <c>Demo · </c> when applicable.</summary>
    public string TimeText => IsDemo ? "Demo · " + DisplayTime.Format(At) : DisplayTime.Format(At);

    /// <summary>Text label for the event category.</summary>
    public string KindLabel => Kind switch
    {
        EventKind.Scan => "Kontrol",
        EventKind.Repair => "Onarım",
        EventKind.Portal => "Resmî sayfa",
        EventKind.Update => "Güncelleme",
        EventKind.Install => "Kurulum",
        EventKind.Support => "Uzak destek",
        EventKind.Certificate => "Sertifika",
        EventKind.Template => "Fatura şablonu",
        EventKind.Sync => "Eşitleme",
        _ => "Ayar",
    };
}
