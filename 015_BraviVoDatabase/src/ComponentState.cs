using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BraviVo.Database;

/// <summary>
/// The managed component's own state — which version is installed, whether it is active or rolling out, and the signature the installed payload verified against.
///
/// A damaged or missing file degrades to the conservative empty record.
/// </summary>
public sealed class ComponentState
{
    /// <summary>The file name, under the managed components folder.</summary>
    public const string FileName = "bilesen.json";

    private readonly string _path;
    private readonly BraviVo.Core.ComponentProfile _profile;

    public ComponentState(string path, BraviVo.Core.ComponentProfile? profile = null)
    {
        _path = path;
        _profile = profile ?? BraviVo.Core.ComponentProfile.Database;
    }

    /// <summary>The version that is currently activated, or none.</summary>
    public InstalledPgComponent? Installed { get; private set; }

    /// <summary>Where an in-progress rollout had reached last run, so a half-finished one can be told apart from a stable install.</summary>
    public ComponentStage Stage { get; private set; }

    /// <summary>The signature the installed payload verified against, or empty when there is none.</summary>
    public BraviVo.Core.UpdateSignatureState Signature { get; private set; } = BraviVo.Core.UpdateSignatureState.Empty;

    /// <summary>
    /// Reads the state, falling back to the previous copy when the current one is damaged.
    /// </summary>
    public static ComponentState Load(string path, BraviVo.Core.ComponentProfile? profile = null)
    {
        // Starts as the empty record, so when neither the file nor its backup reads cleanly the
        // caller still gets no install, stage None and an empty signature.
        var state = new ComponentState(path, profile);
        // The backup a save leaves is honoured only when the current file is absent or damaged, so the fallback can never roll a healthy state BACKWARDS.
        foreach (var candidate in new[] { path, path + ".bak" })
            if (File.Exists(candidate) && state.TryRead(candidate))
                break;
        return state;
    }

    private bool TryRead(string path)
    {
        try
        {
            // Anything over 64 KiB is treated as damaged rather than parsed, so an oversized file
            // falls through to the backup.
            if (new FileInfo(path).Length > 64 * 1024)
                return false;

            using var document = JsonDocument.Parse(File.ReadAllBytes(path));
            var root = document.RootElement;
            // Only schema 1 is understood; a missing or different "sema" rejects the whole file
            // instead of guessing at its fields.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("sema", out var schema) || schema.GetInt32() != 1)
                return false;

            InstalledPgComponent? installed = null;
            if (root.TryGetProperty("kurulu", out var inner) && inner.ValueKind == JsonValueKind.Object)
            {
                var version = inner.GetProperty("surum").GetString();
                // An unrecognised version or unparseable timestamp leaves Installed null but still
                // accepts the rest of the file.
                if (_profile.IsVersion(version) &&
                    DateTimeOffset.TryParse(inner.GetProperty("etkinlesti").GetString(),
                        System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal |
                        System.Globalization.DateTimeStyles.AdjustToUniversal, out var at))
                    installed = new InstalledPgComponent(version!, inner.GetProperty("sira").GetInt64(),
                        inner.GetProperty("pgAna").GetInt32(), at);
            }

            // An unknown or out-of-range stage name reads as None, never as an undefined enum
            // value.
            var stage = root.TryGetProperty("asama", out var s) && Enum.TryParse<ComponentStage>(s.GetString(), true, out var v) && Enum.IsDefined(v)
                ? v : ComponentStage.None;

            var signature = root.TryGetProperty("imzaDurumu", out var u)
                ? BraviVo.Core.UpdateSignatureState.Read(Encoding.UTF8.GetBytes(u.GetRawText()))
                : BraviVo.Core.UpdateSignatureState.Empty;

            // Fields are assigned only after every read succeeded, so a throw midway leaves the
            // previous values untouched for the next candidate.
            Installed = installed;
            Stage = stage;
            Signature = signature;
            return true;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return false; }
    }

    public void SetStage(ComponentStage stage)
    {
        Stage = stage;
        Save();
    }

    /// <summary>Records an activated version, together with the signature it verified against.</summary>
    public void Activate(InstalledPgComponent installed, BraviVo.Core.UpdateSignatureState signature)
    {
        Installed = installed;
        // Activating a stronger manifest must not ERASE the list the older one already announced — that would re-open what it revoked.
        Signature = signature.WithRevocationsOf(Signature);
        Stage = ComponentStage.Active;
        Save();
    }

    /// <summary>
    /// Records revocation evidence — and only ever ADDITIVELY: no revocation message can remove one.
    /// </summary>
    public bool RecordRevocations(BraviVo.Core.UpdateSignatureState revocation)
    {
        if (revocation is null)
            return false;

        var merged = Signature.WithRevocationsOf(revocation);
        // Equal revocation and sequence counts with matching per-list sequences mean the merge
        // added nothing.
        if (merged.Revoked.Count == Signature.Revoked.Count &&
            merged.RevocationListSequences.Count == Signature.RevocationListSequences.Count &&
            merged.RevocationListSequences.All(p => Signature.RevocationListSequences.GetValueOrDefault(p.Key) == p.Value))
            return false; // already known — saving would only churn the disk.

        Signature = merged;
        Save();
        return true;
    }

    /// <summary>Forgets the installed component (after an uninstall).</summary>
    public void Clear()
    {
        Installed = null;
        Stage = ComponentStage.None;
        Save();
    }

    private void Save()
    {
        // Stage is written in lower case; the reader parses it case-insensitively, so both
        // directions agree.
        var json = new JsonObject
        {
            ["sema"] = 1,
            ["asama"] = Stage.ToString().ToLowerInvariant(),
            ["imzaDurumu"] = JsonNode.Parse(Signature.ToJson()),
        };
        if (Installed is { } i)
            json["kurulu"] = new JsonObject
            {
                ["surum"] = i.Version,
                ["sira"] = i.Sequence,
                ["pgAna"] = i.PgMajor,
                ["etkinlesti"] = i.ActivatedAt.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ",
                    System.Globalization.CultureInfo.InvariantCulture),
            };

        // Written through AtomicFile so a crash mid-save cannot leave a half-written state file as
        // the only copy.
        AtomicFile.Write(_path, Encoding.UTF8.GetBytes(json.ToJsonString(new JsonSerializerOptions { WriteIndented = true })));
    }
}
