namespace BraviVo.Core;

/// <summary>Sertifika taraması: durum, kod ve bulunan adaylar. Seri numarası açık tutulmaz.</summary>
public sealed record CertificateScan(CheckState State, string Code, IReadOnlyList<CertificateCandidate> Candidates);

/// <summary>Karttan okunan bir sertifika; kimlikler yalnız özet olarak taşınır.</summary>
public sealed record CertificateCandidate(
    CertificateEvidence Evidence,
    string Issuer,
    string HolderName,
    string CardDigest,
    string? OwnerDigest = null,
    string? OwnerNumber = null,
    bool OwnerIsTaxNumber = false,
    string? ContactEmail = null,
    string? FirmTitle = null,
    string ProviderFamily = "")
{
    /// <summary>Tür yalnız doğrulanmış eşlemeyle bilinir; bilinmeyen tür tahmin edilmez.</summary>
    public string KindCode => Evidence.Kind == CertificateKind.Unknown ? "CARD_TYPE_UNKNOWN" : "CERT_KIND_VERIFIED";

    /// <summary>Zincir ve iptal durumunun kodu; portal denetimindeki trustCode adlarıyla.</summary>
    public string TrustCode =>
        Evidence.Revocation == TrustState.Revoked ? "CERT_REVOKED"
        : Evidence.Chain == TrustState.Revoked ? "CHAIN_INVALID"
        : Evidence.Chain != TrustState.OK ? "CHAIN_UNTRUSTED"
        : Evidence.Revocation != TrustState.OK ? "REVOCATION_UNKNOWN"
        : "OK";
}
