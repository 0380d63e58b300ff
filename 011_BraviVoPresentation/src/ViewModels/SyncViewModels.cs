namespace BraviVo.Presentation.ViewModels;

/// <summary>The sync template's plain behaviour.</summary>
public enum SyncTemplate { Backup, Update, Mirror, TwoWay }

/// <summary>What to do when this PC has something not stored yet: follow the template, always ask, or simply download / skip it.</summary>
public enum SyncCloudChoice { Follow, Ask, Download, Skip }

/// <summary>
/// Days and Hours repeat at an interval the user picks, while Daily runs once a day.
/// </summary>
public enum SyncScheduleChoice { Manual, Daily, Days, Hours }

/// <summary>What the bottom of the card shows right now.</summary>
public enum SyncScreen { Intro, List, Waiting, Preview, Report }

/// <summary>The preview's change tabs.</summary>
public enum SyncPreviewTab { Copy, Update, Delete, Conflict, Untouched, Skipped, Same }
