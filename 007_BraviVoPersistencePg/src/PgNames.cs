/*
 * Fixed PostgreSQL database, schema and role names plus the local office identifier, held as
 * constants and a static readonly Guid.
 */
using System;

namespace BraviVo.Persistence.Pg;

/// <summary>Pusula PostgreSQL communication names (Pusula/PostgreSQL/Bootstrap).</summary>
public static class PgNames
{
    public const string Database = "pusula";
    /// <summary>
    /// IsReservedSchemaName rejects this same string as a schema name.
    /// </summary>
    public const string Schema = "pusula";

    public const string OwnerRole = "pusula_sahip";
    public const string AppRole = "pusula_uyg";
    public const string SuperRole = "pusula_super";

    /// <summary>local_office sentinel = all-zero UUID.</summary>
    public static readonly Guid LocalOffice = Guid.Empty;
}
