using System.Globalization;

namespace BraviVo.Core;

public enum DiagnosticLevel
{
    Info,
    Warning,
    Error,
}

/// <summary>Tanılama günlüğü: tek satırlık, hassas veri ayıklanmış kayıtlar.</summary>
public interface IDiagnosticLog
{
    void Write(DiagnosticLevel level, string area, string message);
}

/// <summary>Günlük klasörü olan günlükler: son satırları okur ve klasörü gösterir.</summary>
public interface IDiagnosticLogFolder
{
    string ReadRecent(TimeSpan window);

    /// <summary>Returns a code such as LOG_FOLDER_OPENED.</summary>
    string RevealFolder();
}

/// <summary>Hiçbir şey yazmayan günlük.</summary>
public sealed class NullDiagnosticLog : IDiagnosticLog
{
    public static NullDiagnosticLog Instance { get; } = new();

    public void Write(DiagnosticLevel level, string area, string message)
    {
    }
}

/// <summary>Bir günlük satırının biçimi; satırlar ReportDescriptionMask ile ayıklanır.</summary>
public static class DiagnosticLine
{
    /// <summary>"yyyy-MM-dd HH:mm:ss.fff" (yerel saat), düzey, alan ve tek satıra indirilmiş ileti.</summary>
    public static string Format(DateTimeOffset at, DiagnosticLevel level, string area, string message) =>
        at.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " "
        + level.ToString().ToUpperInvariant() + " [" + OneLine(area) + "] " + Redact(message);

    /// <summary>Hata türü ve ayıklanmış iletisi; yığın izi ve iç yollar yazılmaz.</summary>
    public static string Describe(Exception? error) =>
        error is null ? "" : error.GetType().Name + ": " + Redact(error.Message);

    public static string Redact(string? text) => OneLine(ReportDescriptionMask.Apply(text));

    private static string OneLine(string? text) =>
        (text ?? "").Replace("\r", " ", StringComparison.Ordinal).Replace("\n", " ", StringComparison.Ordinal);
}
