using System;

namespace BraviVo.Presentation;

/// <summary>
/// Support channels vary by platform; each default below is what a platform gets when it cannot
/// offer that channel.
/// </summary>
public interface ISupportChannels
{
    void Open(string contactUri);
    bool Copy(string text);

    /// Saves a report for support; returns the saved path. Platforms that cannot save one throw.
    string SaveReport(string fileName, byte[] content)
        => throw new NotSupportedException("REPORT_NOT_SUPPORTED");

    /// Puts one file on the clipboard as a file.
    /// True if it was copied; false if this platform can't do file clipboard, or the file isn't there.
    bool CopyFile(string path) => false;

    /// Opens the platform file manager with one file selected so the user can drag it to email.
    /// No-op where the platform file manager can't be driven from here; never throws.
    void RevealFile(string path) { }

    /// Whether this platform has a guide to open; none by default.
    bool HasGuide => false;
    /// <summary>
    /// Returns false when no guide was opened, so callers can hide or disable the action.
    /// </summary>
    bool OpenGuide() => false;

    /// This copy's own data folder. Null where the app has no data folder.
    string? DataFolder => null;
    /// <summary>
    /// False by default, matching a null DataFolder.
    /// </summary>
    bool OpenDataFolder() => false;
}
