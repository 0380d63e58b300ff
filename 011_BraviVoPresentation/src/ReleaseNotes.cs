using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace BraviVo.Presentation;

/// <summary>
/// One point in a release's notes: an optional lead, shown in bold, and the rest of its text.
/// </summary>
public sealed record ReleaseNoteItem(string? Lead, string Text)
{
    /// <summary>
    /// With no lead the point reads as its text alone; otherwise "Lead: text", the form IsWebOnly
    /// also checks.
    /// </summary>
    public string Full => Lead is null ? Text : $"{Lead}: {Text}";
}

/// <summary>
/// One section of a release's notes: the heading above its bullets.
/// </summary>
public sealed record ReleaseNoteSection(string Heading, IReadOnlyList<ReleaseNoteItem> Items);

/// <summary>
/// What shipped in each version, ready to show.
///
/// The notes arrive as plain text. Lines starting with "•", "-", "*" or "–" are points, a line that follows a
/// point and is not a heading continues it, and a short line without a full stop is a section heading.
/// A point "Lead: rest" puts its lead in bold. A first line "version — name" gives the release's name.
/// </summary>
public sealed record ReleaseNotes(string? Title, IReadOnlyList<ReleaseNoteSection> Sections)
{
    /// <summary>The heading given to points that appear before any heading.</summary>
    public const string Heading = "Yenilikler";

    public static readonly ReleaseNotes Empty = new(null, []);

    private static readonly string[] Bullets = ["• ", "- ", "* ", "– "];

    private static ReleaseNotes? _current;
    private static IReadOnlyList<string>? _carried;

    public IEnumerable<ReleaseNoteItem> Items => Sections.SelectMany(s => s.Items);
    public bool IsEmpty => !Items.Any();

    public static ReleaseNotes Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return Empty;
        // Blank and whitespace-only lines are dropped here, so they never split a point from its
        // continuation or end a section.
        var lines = text.Split('\n').Select(l => l.TrimEnd('\r', ' ', '\t')).Where(l => l.Trim().Length > 0).ToList();
        string? title = null;
        // A first line is taken as the title only if it is not a point and either carries " — " or
        // is followed by a non-point; a lone line is never a title.
        if (lines.Count > 1 && Bullet(lines[0]) is null && (lines[0].Contains(" — ", StringComparison.Ordinal) || Bullet(lines[1]) is null))
        {
            title = TitleOf(lines[0].Trim());
            lines.RemoveAt(0);
        }

        var found = new List<(string Heading, List<string> Items)>();
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            // Bullet looks at the untrimmed line so indentation is ignored, but IsHeading below
            // still sees the leading space.
            var bullet = Bullet(raw);
            if (bullet is not null)
            {
                // Points before any heading go under the default heading.
                if (found.Count == 0) found.Add((Heading, []));
                found[^1].Items.Add(bullet);
                continue;
            }
            // An indented short line is never a heading, so it can continue the point above it.
            if (IsHeading(line) && !raw.StartsWith(' ')) { found.Add((line.TrimEnd(':'), [])); continue; }
            // A line that is neither point nor heading joins the last point with one space; with
            // no point yet it starts a point of its own.
            if (found.Count > 0 && found[^1].Items.Count > 0) found[^1].Items[^1] += " " + line;
            else { if (found.Count == 0) found.Add((Heading, [])); found[^1].Items.Add(line); }
        }

        // Headings that gathered no points are dropped, so two headings in a row leave only the
        // second.
        return new ReleaseNotes(title, [.. found.Where(s => s.Items.Count > 0).Select(s =>
            new ReleaseNoteSection(s.Heading, [.. s.Items.Select(Item)]))]);
    }

    public static ReleaseNotes ForVersion(string version)
    {
        // The resource name is "BraviVo.Surum.v" + version + ".txt"; a version without such a
        // resource gives Empty rather than throwing.
        using var stream = typeof(ReleaseNotes).Assembly.GetManifestResourceStream("BraviVo.Surum.v" + version + ".txt");
        return stream is null ? Empty : Parse(new StreamReader(stream).ReadToEnd());
    }

    /// <summary>The installed build's own notes, read once from this assembly's resources.</summary>
    public static ReleaseNotes Current => _current ??= ForVersion("1.4.0");

    /// <summary>The same notes without the points that concern only the web client; empty sections are dropped.</summary>
    public ReleaseNotes ForDesktop() => new(Title, [.. Sections
        .Select(s => new ReleaseNoteSection(s.Heading, [.. s.Items.Where(i => !IsWebOnly(i))]))
        .Where(s => s.Items.Count > 0)]);

    /// <summary>True for a point whose lead is "Web".</summary>
    public static bool IsWebOnly(ReleaseNoteItem item)
        => string.Equals(item.Lead?.Trim(), "Web", StringComparison.OrdinalIgnoreCase)
        || item.Full.TrimStart().StartsWith("Web:", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The versions whose notes this assembly carries as resources and that count as versions, newest first.
    /// </summary>
    public static IReadOnlyList<string> CarriedVersions => _carried ??= typeof(ReleaseNotes).Assembly.GetManifestResourceNames()
        .Where(n => n.StartsWith("BraviVo.Surum.v", StringComparison.Ordinal) && n.EndsWith(".txt", StringComparison.Ordinal))
        .Select(n => n[("BraviVo.Surum.v".Length)..^".txt".Length])
        .Where(SupportContactVersion)
        .OrderByDescending(v => v, Comparer<string>.Create(CompareVersions))
        .ToList();

    /// <summary>
    /// The notes a user has not yet seen after an update: one section per carried version after the one seen, up
    /// to and including the running one, newest first. With nothing seen, only the running version is shown.
    /// Versions without points for the desktop are left out.
    ///
    /// notesFor and versions can be passed in so tests can supply their own history.
    /// </summary>
    public static ReleaseNotes Since(string? seen, string current, string? currentDate,
        Func<string, ReleaseNotes>? notesFor = null, IReadOnlyList<string>? versions = null)
    {
        notesFor ??= ForVersion;
        // With seen "1.2.0" and current "1.4.0", carried 1.1.0–1.5.0 yield 1.4.0 and 1.3.0; 1.2.0
        // itself is excluded and 1.5.0 is newer than current.
        var shipped = (versions ?? CarriedVersions)
            .Where(v => CompareVersions(v, current) <= 0 && (seen is null ? CompareVersions(v, current) == 0 : CompareVersions(v, seen) > 0))
            .OrderByDescending(v => v, Comparer<string>.Create(CompareVersions))
            .ToList();
        // Only the running version's heading gets currentDate; older ones are headed by version
        // alone.
        var groups = shipped.Select(v =>
            new ReleaseNoteSection(SharedScreenTexts.VersionHeading(v, v == current ? currentDate : null),
                [.. notesFor(v).ForDesktop().Items])).Where(g => g.Items.Count > 0);
        return new ReleaseNotes(null, [.. groups]);
    }

    private static bool SupportContactVersion(string value) => BraviVo.Core.SupportContact.IsVersion(value);

    // Core's numeric version order; versions it cannot read fall back to ordinal order.
    private static int CompareVersions(string a, string b)
    {
        // A FormatException from either side switches this pair to ordinal order, so "1.10" then
        // sorts before "1.9".
        try { return BraviVo.Core.NumericVersionComparer.Compare(a, b); }
        catch (FormatException) { return string.CompareOrdinal(a, b); }
    }

    private static string? Bullet(string line)
    {
        var t = line.TrimStart();
        foreach (var b in Bullets)
            if (t.StartsWith(b, StringComparison.Ordinal)) return t[b.Length..].Trim();
        return null;
    }

    /// <summary>
    /// 40 characters at most and no full stop, ignoring trailing colons; "Düzeltmeler:" qualifies,
    /// a sentence does not.
    /// </summary>
    private static bool IsHeading(string line) => line.Length <= 40 && !line.TrimEnd(':').Contains('.', StringComparison.Ordinal);

    /// "1.5.0 — Name" → "Name"; a bare "1.5.0" stays as it is.
    private static string TitleOf(string line)
    {
        var dash = line.IndexOf(" — ", StringComparison.Ordinal);
        // Three is the length of " — ", so the name starts right after the dash and its spaces.
        return dash > 0 ? line[(dash + 3)..].Trim() : line;
    }

    private static ReleaseNoteItem Item(string text)
    {
        var colon = text.IndexOf(':', StringComparison.Ordinal);
        if (colon > 0 && colon <= 40 && colon + 1 < text.Length && text[colon + 1] == ' ')
        {
            var lead = text[..colon];
            // A lead has at most five words, no full stop and no digit, so "Sürüm 1.4: ..." stays
            // plain text.
            if (!lead.Contains('.', StringComparison.Ordinal) && lead.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length <= 5
                && !lead.Any(char.IsDigit))
                return new(lead, text[(colon + 2)..].Trim());
        }
        return new(null, text);
    }
}
