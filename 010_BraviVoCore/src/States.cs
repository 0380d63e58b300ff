/*
 * Shared enumerations of check, trust, certificate, readiness, risk, rollback, install and
 * module-location states; they carry no behavior of their own.
 */
namespace BraviVo.Core;

/// <summary>Bir kontrolün sonucu. Sessizlik hiçbir zaman <see cref="OK"/> değildir.</summary>
public enum CheckState
{
    /// <summary>
    /// Unknown is the zero value, so a default or unset CheckState never reads as OK.
    /// </summary>
    Unknown,
    OK,
    Warning,
    Blocked,
    NotApplicable,
}

public enum TrustState
{
    /// <summary>
    /// Indeterminate is the zero value, the default for an unset TrustState.
    /// </summary>
    Indeterminate,
    OK,
    Revoked,
}

public enum CertificateKind
{
    Unknown,
    Personal,
    FinancialSeal,
    Corporate,
    Delegate,
    Hardware,
    Mobile,
}

public enum Readiness
{
    /// <summary>
    /// Ready is the zero value, so a default Readiness reads as Ready.
    /// </summary>
    Ready,
    NeedsSelection,
    NeedsAttention,
    Blocked,
}

/// <summary>Onarım eyleminin risk sınıfı; adıyla özetlenir.</summary>
public enum RiskLevel
{
    R0,
    R1,
    R2,
}

public enum RollbackSupport
{
    NotSupported,
    ManualOnly,
    VendorCommand,
    AutomaticVersionSwitch,
}

public enum InstallOutcome
{
    Succeeded,
    Cancelled,
    Failed,
    UnverifiedExit,
    IntegrityFailed,
    UpdateCancelled,
    PackageControlLost,
    RestartRequired,
}

public enum WorkerArchitecture
{
    X64,
    X86,
}

/// <summary>PKCS#11 modülünün aranacağı Windows klasörü.</summary>
public enum ModuleRoot
{
    System32,
    ProgramFiles,
    ProgramFilesX86,
}
