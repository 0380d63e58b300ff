using System.Linq;

namespace BraviVo.Presentation;

/// <summary>What the tray does when the number of inserted cards changes.</summary>
public static class TrayPolicy
{
    /// <summary>Whether a newly inserted card opens the window: only when that is wanted and the window is not already on screen.</summary>
    public static bool OpensForCard(int cardsBefore, int cardsNow, bool openOnCardInsert, bool windowOnScreen)
        => openOnCardInsert && !windowOnScreen && cardsNow > cardsBefore;

    /// <summary>Whether a newly inserted card is read for the register: only when the register wants cards and the window is not being opened for it.</summary>
    public static bool ReadsCardForRegister(int cardsBefore, int cardsNow, bool registerWantsCards, bool opensWindow)
        => registerWantsCards && !opensWindow && cardsNow > cardsBefore;
}

/// <summary>What the single instance listens on, and whether it uses the connector links.</summary>
/// <remarks>One definition, one answer.
/// - A Demo instance and the real one cannot be confused:
///      they are different event names, so launching --demo while the real one is running opens the demo
///      instead of handing it off.</remarks>
/// <param name="TakesLinks">False only for <see cref="Demo"/>, which never uses the connector links.</param>
public sealed record InstanceNames
    (string Lock, 
     string ShowEvent, 
     string ExitEvent, 
     bool TakesLinks)
{
    /// <summary>The normal instance, in the naming the current mode uses.</summary>
    public static InstanceNames Real => BraviVo.Core.AppIdentity.LegacyMode ? InstanceNames.LegacyReal : InstanceNames.NewReal;
    /// <summary>The normal instance under the current names.</summary>
    private static readonly InstanceNames NewReal = new InstanceNames("Local\\BraviVo.Pusula.SingleInstance", "Local\\BraviVo.Pusula.Show", "Local\\BraviVo.Pusula.Exit", true);
    /// <summary>The normal instance under the legacy names.</summary>
    private static readonly InstanceNames LegacyReal = new InstanceNames("Local\\BraviVo.Asistan.SingleInstance", "Local\\BraviVo.Asistan.Show", "Local\\BraviVo.Asistan.Exit", true);
    /// <summary>The demo instance.</summary>
        public static readonly InstanceNames Demo = new InstanceNames("Local\\BraviVo.Pusula.Demo.SingleInstance", "Local\\BraviVo.Pusula.Demo.Show", "Local\\BraviVo.Pusula.Demo.Exit", false);

    /// <summary>The command line key that starts the demo instance.</summary>
    public const string DemoArgument = "--demo";
    /// <summary>The command line key that asks the running instance to exit.</summary>
    public const string ExitArgument = "--exit";

    /// <summary>What a launch with these 
    /// <paramref name="args"/> listens on.
    /// <c>--exit</c> takes precedence over <c>--demo</c>.</summary>
    public static InstanceNames For(System.Collections.Generic.IEnumerable<string> args)
    {
        // The arguments are copied once so both lookups below walk the same sequence, even if the
        // caller passed a one-shot enumerable.
        string[] copiedArgs = System.Linq.Enumerable.ToArray<string>(args);
        // An exit request must reach the real instance, so "--exit" wins even when "--demo" is
        // also given; with neither flag, the launch is the real one.
        if (Has(copiedArgs, "--exit") || !Has(copiedArgs, "--demo"))
        {
            // Real is read on every call, so a change to the legacy mode before launch picks the
            // matching names.
            return Real;
        }

        // Only a launch with "--demo" and no "--exit" gets the demo names, so it never signals or
        // locks the real instance's events.
        return Demo;
    }

    /// <summary>
    /// Flags match whole arguments, ignoring case: "--DEMO" counts, "--demo=1" does not. Duplicates
    /// change nothing.
    /// </summary>
    private static bool Has(string[] args, string name)
    => System.Linq.Enumerable.Any<string>((System.Collections.Generic.IEnumerable<string>)args, (System.Func<string, bool>)((string a) => string.Equals(a, name, System.StringComparison.OrdinalIgnoreCase)));
}
