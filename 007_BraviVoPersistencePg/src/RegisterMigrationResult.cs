namespace BraviVo.Persistence.Pg;

/// <summary>Geçiş sonucunu, teşhis kodunu ve güncel günlüğü taşır.</summary>
public sealed record RegisterMigrationResult(bool Ok, string Code, RegisterMigrationJournal Journal);
