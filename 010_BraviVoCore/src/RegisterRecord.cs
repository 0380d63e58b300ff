/*
 * Holds one register row as returned by the API: hashed firm, serial and holder identifiers, an
 * expiry date, an owner and a renewal step counter. Optional plain identity and contact values
 * come through init properties. Two flags are derived from stored fields: a record is active until
 * ReplacedBy is set, and a firm counts as assigned unless FirmName equals the placeholder text.
 */
using System.Security.Cryptography;

namespace BraviVo.Core;

/// <summary>
/// register satırının Core sınırındaki tipi — API'nin çıktısı.
/// İş akışı (oluşturma, yenileme, devir) webapi'da, uygulama kuralları
/// BraviVo.Rules'da; bu yalnız veriyi ve süre sayacını tutar.
/// </summary>
public sealed record RegisterRecord(
    string Id,
    string FirmName,
    string FirmVknHash,
    RegisterKind Kind,
    string ProviderCode,
    string SerialHash,
    string HolderHash,
    DateOnly ValidUntil,
    string Owner,
    int RenewalStep,
    RegisterSource Source,
    string? Note,
    string? ReplacedBy,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt)
{
    public const int MaxFirmName = 160;
    public const int MaxText = 200;
    public const int MaxNote = 1000;
    public const int LastStep = 4;
    public const string UnassignedFirm = "Firma atanmadı";
    public const int MaxHolderName = 120;

    public bool IsActive => ReplacedBy is null;

    /// <summary>
    /// The comparison is ordinal, so only an exact character-for-character match with
    /// UnassignedFirm counts as unassigned.
    /// </summary>
    public bool IsFirmAssigned => !string.Equals(FirmName, UnassignedFirm, StringComparison.Ordinal);

    public string? HolderName { get; init; }

    public string? FirmVkn { get; init; }

    public string? HolderTckn { get; init; }

    public string? ContactEmail { get; init; }

    public string? ContactPhone { get; init; }

    /// <summary>
    /// Replaces the record's generated ToString, so names, hashes, VKN, TCKN and contact values do
    /// not appear in the string.
    /// </summary>
    public override string ToString() =>
        $"RegisterRecord {{ Id = {Id}, Kind = {Kind}, Source = {Source}, Step = {RenewalStep} }}";

    /// <summary>
    /// Sixteen bytes from the cryptographic random generator give a 32-character lowercase hex id.
    /// </summary>
    public static string NewId() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
}
