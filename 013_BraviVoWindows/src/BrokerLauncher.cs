using BraviVo.Core;

namespace BraviVo.Windows;

/// <summary>Broker tarafı: yönetici klasöründe saklanan imza durumu.</summary>
public static class BrokerLauncher
{
    /// <summary>The signature state beside the machine consent ledger (Administrators and SYSTEM only).</summary>
    public static string SignatureStatePath => Path.Combine(NonceLedger.DefaultDirectory, "imza-durumu.json");

    /// <summary>
    /// A missing file is the empty state. An unreadable or malformed file returns a code, so
    /// installation stops instead of forgetting the anti-rollback sequences.
    /// </summary>
    public static (UpdateSignatureState State, string? Code) StoredSignatureState()
    {
        byte[] json;
        try
        {
            if (!File.Exists(SignatureStatePath)) return (UpdateSignatureState.Empty, null);
            json = File.ReadAllBytes(SignatureStatePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return (UpdateSignatureState.Empty, "BROKER_SIGNATURE_STATE_UNAVAILABLE");
        }

        return UpdateSignatureState.TryRead(json, out var state)
            ? (state, null)
            : (state, "BROKER_SIGNATURE_STATE_INVALID");
    }
}
