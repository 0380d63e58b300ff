/*
 * Declares register backend kinds, numbered migration steps, and an exception whose code string is
 * also its message.
 */
using System;

namespace BraviVo.Persistence.Pg;

public enum RegisterBackendKind
{
    Demo = 0,

    Postgres = 1,

    NeedsComponent = 2,

    NeedsMigration = 3,
}

public enum RegisterMigrationStep
{
    Ready = 0,
    BackedUp = 1,
    Committed = 2,
    Done = 3,
    Failed = 4,
}

public sealed class RegisterMigrationException(string code) : Exception(code)
{
    /// <summary>
    /// Holds the same string passed to the base Exception as Message.
    /// </summary>
    public string Code { get; } = code;
}
