using System;

namespace BraviVo.Persistence.Pg;

/// <summary>Geçişin bir adımda kesildiğini bildirir.</summary>
public sealed class RegisterMigrationInterrupted : Exception
{
    /// <summary>
    /// Records the step that was in progress when the migration stopped.
    /// </summary>
    public RegisterMigrationStep Step { get; }
}
