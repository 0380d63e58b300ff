namespace BraviVo.Core;

/// <summary>Sertifika politika OID'sinden sertifika türüne eşleme.</summary>
public sealed record PolicyMapping(string Oid, CertificateKind Kind);
