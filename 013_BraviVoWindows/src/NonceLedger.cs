using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;

namespace BraviVo.Windows;

/// <summary>
/// Tracks which consent nonces the machine broker has already honoured, so a
/// valid token cannot be replayed. Persisted in an Administrators-only data
/// directory and flushed to disk synchronously on each addition.
/// </summary>
public sealed class NonceLedger : ISet<string>
{
    private readonly string _path;
    /// <summary>
    /// Ordinal matches the case-sensitive lowercase-hex format exactly.
    /// </summary>
    private readonly HashSet<string> _redeemed =
        new HashSet<string>(StringComparer.Ordinal);

    private NonceLedger(string path, IEnumerable<string> existing)
    {
        _path = path;
        foreach (var n in existing) _redeemed.Add(n);
    }

    /// <summary>
    /// LocalMachine data directory for the broker's consent ledger.
    /// </summary>
    public static string DefaultDirectory =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "BraviVo", "Broker");

    /// <summary>
    /// Opens the machine ledger, creating the data directory with a DACL that
    /// grants access only to Administrators and SYSTEM when it does not yet
    /// exist. Returns <c>null</c> when the directory cannot be created or when
    /// it is not owned by one of those accounts, so the caller can deny
    /// instead of trusting it.
    /// Uses well-known SIDs so it works on localized Windows.
    /// </summary>
    public static NonceLedger OpenMachineLedger()
    {
        var dir = DefaultDirectory;
        if (!Directory.Exists(dir))
        {
            var security = new DirectorySecurity();
            var admins = new SecurityIdentifier(
                WellKnownSidType.BuiltinAdministratorsSid, null);
            security.SetOwner(admins);
            // Block rules inherited from the parent so only the explicit
            // rules below apply.
            security.SetAccessRuleProtection(true, false);
            security.AddAccessRule(new FileSystemAccessRule(admins,
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
            var system = new SecurityIdentifier(
                WellKnownSidType.LocalSystemSid, null);
            security.AddAccessRule(new FileSystemAccessRule(system,
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
            try
            {
                new DirectoryInfo(dir).Create(security);
            }
            catch (UnauthorizedAccessException)
            {
                // Directory could not be created: fail closed.
                return null;
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        // Also runs for a directory that already existed, so one with another owner is refused.
        var acl = new DirectoryInfo(dir).GetAccessControl();
        if (!IsTrustedOwner(acl.GetOwner(typeof(SecurityIdentifier))
                as SecurityIdentifier))
            return null;

        return Open(Path.Combine(dir, "redeemed-consents.log"));
    }

    /// <summary>
    /// A directory is trusted only when owned by Administrators or SYSTEM,
    /// i.e. a privileged process created it.
    /// </summary>
    internal static bool IsTrustedOwner(SecurityIdentifier owner) =>
        owner != null &&
        (owner.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid) ||
         owner.IsWellKnown(WellKnownSidType.LocalSystemSid));

    internal static NonceLedger Open(string path)
    {
        // A missing file yields an empty ledger. Lines outside the format are dropped without
        // error.
        var existing = File.Exists(path)
            ? File.ReadAllLines(path)
                .Where(l => l.Length is >= 32 and <= 128 && l.All(char.IsAsciiHexDigitLower))
            : Array.Empty<string>();
        return new NonceLedger(path, existing);
    }

    public bool Add(string item)
    {
        // Same format rule that Open applies when reading back, so every stored line survives a
        // reload. A 64-character lowercase hex nonce passes; uppercase hex or 31 characters
        // returns false. A nonce already held returns false without writing.
        if (item.Length < 32 || item.Length > 128
            || !item.All(char.IsAsciiHexDigitLower) || _redeemed.Contains(item))
            return false;

        // FileShare.None makes a second writer fail instead of interleaving lines. Append creates
        // the file when it is absent.
        using (var stream = new FileStream(_path, FileMode.Append,
            FileAccess.Write, FileShare.None))
        using (var writer = new StreamWriter(stream))
        {
            writer.WriteLine(item);
            writer.Flush();
            // Asks the OS to write through its cache, so a honoured nonce outlives a crash or
            // power loss.
            stream.Flush(flushToDisk: true);
        }

        // Updated only after the line is on disk, so a nonce is never reported as redeemed without
        // a durable record. If the write throws, the set stays unchanged and the exception
        // propagates.
        return _redeemed.Add(item);
    }

    public int Count => _redeemed.Count;
    public bool IsReadOnly => false;

    public bool Contains(string item) => _redeemed.Contains(item);
    public void CopyTo(string[] array, int arrayIndex)
        => _redeemed.CopyTo(array, arrayIndex);
    public IEnumerator<string> GetEnumerator() => _redeemed.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        => GetEnumerator();
    /// <summary>
    /// The ISet result is discarded here; a duplicate is silently ignored.
    /// </summary>
    void ICollection<string>.Add(string item) => Add(item);
    /// <summary>
    /// Redeemed nonces must stay redeemed, so every mutating set operation except Add throws.
    /// </summary>
    public bool Remove(string item) => throw new NotSupportedException();
    public void Clear() => throw new NotSupportedException();
    public void ExceptWith(IEnumerable<string> other) => throw new NotSupportedException();
    public void IntersectWith(IEnumerable<string> other) => throw new NotSupportedException();
    public void SymmetricExceptWith(IEnumerable<string> other) => throw new NotSupportedException();
    public void UnionWith(IEnumerable<string> other) => throw new NotSupportedException();
    public bool IsProperSubsetOf(IEnumerable<string> other) => _redeemed.IsProperSubsetOf(other);
    public bool IsProperSupersetOf(IEnumerable<string> other) => _redeemed.IsProperSupersetOf(other);
    public bool IsSubsetOf(IEnumerable<string> other) => _redeemed.IsSubsetOf(other);
    public bool IsSupersetOf(IEnumerable<string> other) => _redeemed.IsSupersetOf(other);
    public bool Overlaps(IEnumerable<string> other) => _redeemed.Overlaps(other);
    public bool SetEquals(IEnumerable<string> other) => _redeemed.SetEquals(other);
}
