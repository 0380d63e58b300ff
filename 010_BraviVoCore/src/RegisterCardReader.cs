using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace BraviVo.Core;

/// <summary>
/// Takılan kart için verilen karar: ne yapılacağı, okunan kart ve varsa
/// eşleşen eski kayıt.
/// </summary>
public sealed record AutoAddDecision(
    AutoAddAction Action,
    RegisterCardReading Reading,
    RegisterRecord? Older)
{
    public override string ToString() =>
        $"AutoAddDecision {{ Action = {Action}, Kind = {Reading.Kind} }}";
}

/// <summary>
/// Bir otomatik eklemeyi geri almak için gerekenler: eklenen kayıtların
/// kimlikleri ve geri getirilecek eski kayıtlar.
/// </summary>
public sealed record AutoAddUndo(
    IReadOnlyList<string> AddedIds,
    IReadOnlyList<RegisterRecord> RestoredOlder)
{
    /// <summary>
    /// Nothing to undo only when both lists are empty.
    /// </summary>
    public bool IsEmpty => AddedIds.Count == 0 && RestoredOlder.Count == 0;

    public override string ToString() =>
        $"AutoAddUndo {{ Added = {AddedIds.Count}, Restored = {RestoredOlder.Count} }}";
}
