using System.Security.Cryptography;
using BraviVo.Core;
using BraviVo.Persistence;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;

namespace BraviVo.Migration;

// Result code with a flag telling whether a later run may succeed
// without any manual change.
public sealed class MigrationFailure : Exception
{
    public MigrationFailure(string code, bool transient) : base(code)
    {
        Code = code;
        Transient = transient;
    }

    /// <summary>
    /// Carries the failure code passed in; the same string also becomes the exception message
    /// through the base constructor.
    /// </summary>
    public string Code { get; }
    /// <summary>
    /// True means a later retry may succeed without any manual change.
    /// </summary>
    public bool Transient { get; }
}

// --- Legacy Inno tree ---------------------------------------------

internal sealed record TreeFile(string Relative, long Length, string Sha256);

// --- Legacy database -----------------------------------------------

internal sealed record DatabaseSummary(
    int Tables, long Rows, int RegisterRecords, int UnreadableRecords);
