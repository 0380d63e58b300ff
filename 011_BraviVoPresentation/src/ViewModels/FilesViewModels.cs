namespace BraviVo.Presentation.ViewModels;

/// <summary>What the component flow is showing right now.</summary>
public enum ComponentFlowState
{
    /// <summary>Install or remove it, or not.</summary>
    Prompt,
    /// <summary>The work is running.</summary>
    Working,
    /// <summary>Done.</summary>
    Succeeded,
    /// <summary>It failed.</summary>
    Failed,
}

/// <summary>The certificates card's layout.</summary>
public enum CertificatesMode
{
    /// <summary>
    /// Intro appears when there is nothing to list yet, and List takes over once entries exist.
    /// </summary>
    Intro,
    List,
    Editor,
    Detail,
    Import,
}
