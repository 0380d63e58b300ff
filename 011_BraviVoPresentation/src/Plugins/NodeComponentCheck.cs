namespace BraviVo.Presentation.Plugins;

/// <summary>
/// One result of asking an installed plugin whether its component can be updated.
/// </summary>
public sealed record NodeComponentCheck(string Code, string? Version = null, bool Pending = false)
{
    // The codes that count as success.
    public bool Ok =>
        Code is "COMPONENT_UPDATED" or "COMPONENT_ALREADY_CURRENT" or "COMPONENT_STAGED" or "COMPONENT_NOTHING_PENDING";

    // The rollback codes for the Node and the Python component.
    public bool RolledBack => Code is "NODECOMP_UPDATE_ROLLED_BACK" or "PYCOMP_UPDATE_ROLLED_BACK";
}
