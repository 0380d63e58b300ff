/*
 * Maps demo mode, component availability and migration progress to a register backend kind,
 * checked in a fixed priority order.
 */
namespace BraviVo.Persistence.Pg;

/// <summary>Kayıt arka ucu seçim kuralı.</summary>
public static class RegisterBackendSelector
{
    public static RegisterBackendKind Decide(bool demo, bool componentActive, RegisterMigrationStep migration)
    {
        if (demo) return RegisterBackendKind.Demo;
        if (!componentActive) return RegisterBackendKind.NeedsComponent;
        // Any step other than Done yields NeedsMigration.
        if (migration != RegisterMigrationStep.Done) return RegisterBackendKind.NeedsMigration;
        return RegisterBackendKind.Postgres;
    }
}
