/*
 * Tracks a root process and its descendants by pairing each process id with its creation time, so
 * that a reused id is not taken for a member. Members grows the known set from a snapshot until a
 * pass adds no child, then keeps only the entries whose current creation time still matches.
 * WaitAsync polls with one shared set, so descendants stay tracked after their parents exit.
 */
namespace BraviVo.Windows;

/// <summary>Complete process subtree detection and waiting.</summary>
internal static class ProcessTree
{
    public static bool Alive(int rootId, long rootStart) => Members(rootId, rootStart).Count > 0;

    public static async Task WaitAsync(int rootId, long rootStart, TimeSpan poll, CancellationToken cancellationToken)
    {
        var known = new Dictionary<int, long> { [rootId] = rootStart };
        while (Members(rootId, rootStart, known).Count > 0)
            await Task.Delay(poll, cancellationToken);
    }

    static Dictionary<int, long> Members(int rootId, long rootStart, Dictionary<int, long>? known = null)
    {
        known ??= new() { [rootId] = rootStart };
        var snapshot = NativeProcesses.Snapshot();
        var current = snapshot.Select(p => p.Id).Distinct()
            .ToDictionary(id => id, id => NativeProcesses.CreationTime(id));

        long? Current(int id) => current.TryGetValue(id, out var value) ? value : null;
        bool IsSameProcess(KeyValuePair<int, long> member) =>
            Current(member.Key) is { } own && own == member.Value;

        bool added;
        do
        {
            added = false;
            foreach (var (id, parent) in snapshot)
            {
                if (known.ContainsKey(id) || !known.TryGetValue(parent, out var parentStart)) continue;
                // A child older than its recorded parent cannot descend from it; with a parent
                // start of 500, a child start of 400 is skipped.
                if (Current(id) is not { } childStart || childStart < parentStart) continue;
                // If the parent id now belongs to a newer process, children started at or after
                // that process belong to it and are skipped.
                if (Current(parent) is { } parentCurrent && parentCurrent != parentStart
                    && childStart >= parentCurrent) continue;

                known[id] = childStart;
                added = true;
            }
        }
        while (added);

        return known.Where(IsSameProcess).ToDictionary(m => m.Key, m => m.Value);
    }
}
