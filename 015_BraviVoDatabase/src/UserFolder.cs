/*
 * Creates, checks and tightens a per-user directory whose access list is limited to the user and
 * the local system account. Ensure creates the folder with that list when it is missing and then
 * always runs Verify. Verify accepts the folder only if it is not a reparse point, has an accepted
 * owner, blocks inheritance, and grants allow rules only to the user, SYSTEM or Administrators.
 * Name derives a stable folder name from the user's SID.
 */
namespace BraviVo.Database;

using System.Security.AccessControl;
using System.Security.Principal;

// PG kullanıcı ev klasörü. Sıkı ACL = kullanıcı + SYSTEM.
public static class UserFolder
{
    public static SecurityIdentifier CurrentUser()
    {
        // Throws when the current Windows identity carries no user SID.
        return WindowsIdentity.GetCurrent().User
            ?? throw new InvalidOperationException("USER_SID_UNAVAILABLE");
    }

    /// <summary>
    /// Built anew on each access. SecurityIdentifier equality compares values, so the checks below
    /// still match.
    /// </summary>
    private static SecurityIdentifier System_ =>
        new(WellKnownSidType.LocalSystemSid, null);

    private static SecurityIdentifier Administrators =>
        new(WellKnownSidType.BuiltinAdministratorsSid, null);

    // Korumalı ACL: yalnız kullanıcı ve SYSTEM tam denetim alır, devralma kapalıdır.
    public static DirectorySecurity Security(SecurityIdentifier user)
    {
        var security = new DirectorySecurity();
        // Protection drops the rules inherited from the parent, so only the two rules added below
        // apply.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (var sid in new[] { user, System_ })
        {
            // Each rule inherits to both subfolders and files.
            security.AddAccessRule(new FileSystemAccessRule(
                sid, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
        }
        return security;
    }

    // Klasör yoksa sıkı ACL ile oluşturulur; her durumda doğrulanır.
    public static string? Ensure(string path, SecurityIdentifier user)
    {
        try
        {
            if (!Directory.Exists(path))
            {
                // Parent folders are created with default permissions; only the final folder gets
                // the strict list.
                var parent = Path.GetDirectoryName(Path.GetFullPath(path));
                if (parent is not null)
                {
                    Directory.CreateDirectory(parent);
                }
                try
                {
                    // The strict list is applied at creation rather than afterwards. If another
                    // process created the folder in the meantime, the IOException is ignored and
                    // Verify decides.
                    new DirectoryInfo(path).Create(Security(user));
                }
                catch (IOException) when (Directory.Exists(path))
                {
                }
            }
            // Verification runs whether the folder was just created or already existed, so an
            // existing folder with loose permissions is reported instead of used.
            return Verify(path, user);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                        or InvalidOperationException or PlatformNotSupportedException)
        {
            return "PG_HOME_UNAVAILABLE";
        }
    }

    // Sahip kullanıcı, Yöneticiler veya SYSTEM olmalı; ACL korumalı olmalı ve
    // izin kuralları yalnız bu üçüne verilmiş olmalı.
    public static string? Verify(string path, SecurityIdentifier user)
    {
        try
        {
            var info = new DirectoryInfo(path);
            // A missing folder or a reparse point is rejected before its security is read.
            if (!info.Exists || info.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                return "PG_HOME_UNTRUSTED";
            }
            var access = info.GetAccessControl(
                AccessControlSections.Access | AccessControlSections.Owner);
            var owner = access.GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
            if (owner is null || (owner != user && owner != Administrators && owner != System_))
            {
                return "PG_HOME_UNTRUSTED";
            }
            // An unprotected list would let inherited parent rules in, so it is rejected.
            if (!access.AreAccessRulesProtected)
            {
                return "PG_HOME_UNTRUSTED";
            }
            foreach (FileSystemAccessRule rule in access.GetAccessRules(
                         includeExplicit: true, includeInherited: true, typeof(SecurityIdentifier)))
            {
                // Deny rules only narrow access and are skipped. Every allow rule must name one of
                // the three accepted principals, and a rule whose identity is not a SID also
                // fails.
                if (rule.AccessControlType != AccessControlType.Allow)
                {
                    continue;
                }
                var principal = rule.IdentityReference as SecurityIdentifier;
                if (principal is null
                    || (principal != user && principal != System_ && principal != Administrators))
                {
                    return "PG_HOME_UNTRUSTED";
                }
            }
            return null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                        or InvalidOperationException or PlatformNotSupportedException)
        {
            return "PG_HOME_UNTRUSTED";
        }
    }

    // ACL'yi kullanıcı + SYSTEM'e indirger.
    public static void Restrict(string path, SecurityIdentifier user)
    {
        // Replaces the folder's list with the strict one. Unlike Ensure, it lets errors propagate.
        new DirectoryInfo(path).SetAccessControl(Security(user));
    }

    public static string Name(SecurityIdentifier user)
    {
        // Hashes the SID string with SHA-256 and keeps the first 16 lowercase hex characters after
        // a leading "u". That gives a 17-character name that is always the same for the same SID.
        var hash = System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(user.Value));
        return "u" + Convert.ToHexStringLower(hash)[..16];
    }
}
