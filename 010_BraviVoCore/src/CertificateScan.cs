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
    string? FirmTitle = null);
