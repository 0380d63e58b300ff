using System;
using System.Text.RegularExpressions;

namespace BraviVo.Persistence.Pg;

/// <summary>Naming and code rules of plugin schemas (Pusula/PostgreSQL/Extensibility).</summary>
public sealed record PluginSchemaNames(string Code, string Schema, string OwnerRole, string AppRole);

public static partial class PluginSchema
{
    /// <summary>
    /// Every add-on schema and role name begins with this prefix.
    /// </summary>
    public const string Prefix = "ek_";

    [GeneratedRegex(@"\A[a-z][a-z0-9_]{1,30}\z", RegexOptions.CultureInvariant)]
    private static partial Regex CodePattern();

    /// <summary>Single validation point for plugin-code/config input.</summary>
    public static bool TryCreate(string? code, out PluginSchemaNames? names, out string? error)
    {
        names = null;
        error = null;
        // The pattern allows 2 to 31 characters, starting with a lowercase letter. Trailing and
        // doubled underscores are rejected here because the pattern alone permits them.
        if (code is null || !CodePattern().IsMatch(code) || code.EndsWith('_') || code.Contains("__", StringComparison.Ordinal))
        {
            error = "PLUGIN_CODE_INVALID";   // 2–31 chars; ends with no '_', no '__'
            return false;
        }
        // Codes ending in _sahip or _uyg would produce role names that collide with another code's
        // owner or app role, e.g. code "x_uyg" gives schema "ek_x_uyg", the app role of code "x".
        if (code.EndsWith("_sahip", StringComparison.Ordinal) || code.EndsWith("_uyg", StringComparison.Ordinal)
            || code.StartsWith(Prefix, StringComparison.Ordinal))
        {
            error = "PLUGIN_CODE_RESERVED";  // would look like a schema owner/app (ek_&lt;code&gt;_sahip/_uyg) or the prefix
            return false;
        }
        if (code is "pusula" or "public" or "information_schema" or "sistem" || code.StartsWith("pg_", StringComparison.Ordinal))
        {
            error = "PLUGIN_CODE_RESERVED";
            return false;
        }
        // For code "fatura" this yields schema "ek_fatura", roles "ek_fatura_sahip" and
        // "ek_fatura_uyg".
        names = new PluginSchemaNames(code, Prefix + code, Prefix + code + "_sahip", Prefix + code + "_uyg");
        return true;
    }

    /// <summary>True if schema name is reserved for Pusula (pusula/public/information_schema/pg_*/ek_* without a valid plugin code).</summary>
    public static bool IsReservedSchemaName(string name) =>
        name is "pusula" or "public" or "information_schema" || name.StartsWith("pg_", StringComparison.Ordinal)
        || (name.StartsWith(Prefix, StringComparison.Ordinal) && !TryCreate(name[Prefix.Length..], out _, out _));
}

/// <summary>Result of applying one or more plugin migrations to a schema.</summary>
public sealed record PluginMigrationOutcome(bool Ok, string Code, int From, int To);
