namespace BraviVo.Core;

/// <summary>
/// Kart dağıtan bir kuruluş: kodu, adı, sattığı sertifika türleri ve
/// yayıncı adında aranan işaretler.
/// </summary>
public sealed record RegisterProvider(
    string Code,
    string Name,
    IReadOnlyList<RegisterKind> Kinds,
    IReadOnlyList<string> IssuerMarkers);
