/*
 * Declares the shared option sets of the core: how an app is packaged, stored, opened, installed,
 * scoped and updated; where register entries come from and how card matches are classed; and the
 * states of import rows, plugins and Vkn values.
 */
namespace BraviVo.Core;

public enum AppAdapter
{
   ElectronNsis,
   TauriNsis,
}

public enum AppDataEngine
{
   Postgresql,
   Sqlite,
}

public enum AppInstallation
{
   NotInstalled,
   Installed,
   Broken,
}

public enum AppOpening
{
   BoxLocal,
   BoxAgrus,
   SeparateWindow,
}

public enum AppOperation
{
   Install,
   Uninstall,
}

public enum AppRuntimeKind
{
   Python,
   Node,
}

public enum AppScope
{
   CurrentUser,
   AllUsers,
}

/// <summary>
/// None is the first member, so it is the value of default(AppUpdate) and of any field that is
/// never set.
/// </summary>
public enum AppUpdate
{
   None,
   UpToDate,
   Available,
   NewerThanCatalog,
   Unknown,
}

public enum AppUpdatePath
{
   None,
   ProductUpdater,
   VerifiedReinstall,
}

public enum AutoAddAction
{
   None,
   Add,
   Renew,
   Ignored,
   Off,
}

public enum CardMatchKind
{
   Known,
   Renewal,
   New,
}

public enum ImportField
{
   Firm,
   Vkn,
   Kind,
   Provider,
   ValidUntil,
   Owner,
   Note,
   Email,
   Phone,
}

public enum ImportRowState
{
   Ok,
   Warning,
   Error,
   Skipped,
}

public enum PluginStanding
{
   Fine,
   Withdrawn,
   UpdateRequired,
   Closed,
}

public enum RegisterKind
{
   Nes,
   MaliMuhur,
   Kep,
}

public enum RegisterSource
{
   Card,
   Manual,
   Excel,
}

public enum RegisterStatus
{
   Doldu,
   Acil,
   Yaklasiyor,
   Gecerli,
}

public enum VknState
{
   Empty,
   Valid,
   Format,
   Check,
}
