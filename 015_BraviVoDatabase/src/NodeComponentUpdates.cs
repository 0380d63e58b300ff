using BraviVo.Core;

namespace BraviVo.Database;

/// <summary>
/// Node (ya da Python) bileşeninin yan yana güncellemesi. Denetim yeni sürümü hazırlar; o
/// bileşenle çalışan eklenti yoksa hemen uygular, varsa hazırlananı bekletir.
/// </summary>
public sealed class NodeComponentUpdates(
    Func<ComponentInstaller> installer,
    ComponentState state,
    string root,
    IComponentHealth health,
    Func<DateTimeOffset>? now = null,
    ComponentProfile? profile = null)
{
    private SideBySideStaged? _staged;

    public bool Pending => _staged is not null;

    public async Task<NodeComponentUpdate> CheckAsync(Func<bool> running, CancellationToken cancellationToken)
    {
        SideBySideUpdateOutcome outcome;
        using (var i = installer())
            (outcome, _staged) = await Updater(i).StageAsync(new Progress<ComponentProgress>(), cancellationToken)
                .ConfigureAwait(false);
        if (_staged is null) return Map(outcome);
        return running() ? Map(outcome) : await ApplyAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<NodeComponentUpdate> ApplyAsync(CancellationToken cancellationToken)
    {
        if (_staged is not { } staged) return new NodeComponentUpdate(false, "COMPONENT_NOTHING_PENDING");
        using var i = installer();
        var outcome = await Updater(i).ApplyAsync(staged, cancellationToken).ConfigureAwait(false);
        _staged = null;
        return Map(outcome);
    }

    public Task<NodeComponentUpdate> ApplyAtStartAsync(CancellationToken cancellationToken) =>
        ApplyAsync(cancellationToken);

    private SideBySideComponentUpdater Updater(ComponentInstaller i) =>
        new(i, state, root, profile ?? ComponentProfile.Node, health, now);

    private NodeComponentUpdate Map(SideBySideUpdateOutcome o) => new(o.Ok, o.Code, o.Version, Pending);
}
