/*
 * Describes an ordered schema migration with a SHA-256 digest of its SQL, plus the result and
 * coded error types a migration run reports.
 */
using System.Security.Cryptography;
using System.Text;
using Npgsql;

namespace BraviVo.Persistence.Pg;

/// <summary>One ordered migration. The digest is of the SQL text alone.</summary>
public sealed record PgMigration(int Version, string Name, string Sql)
{
    /// <summary>
    /// CRLF is turned into LF before hashing, so both line-ending forms of the same script give one
    /// digest.
    /// </summary>
    public string Digest => Convert.ToHexStringLower(SHA256.HashData(
        Encoding.UTF8.GetBytes(Sql.Replace("\r\n", "\n"))));
}

public sealed record PgMigrationResult(IReadOnlyList<int> Applied, int Current);

public sealed class PgMigrationException : Exception
{
    public PgMigrationException(string code, string message) : base(message) => Code = code;
    public string Code { get; }
}
