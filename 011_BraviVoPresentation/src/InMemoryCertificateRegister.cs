using BraviVo.Core;

namespace BraviVo.Presentation;

/// <summary>
/// One <see cref="RegisterSettings"/> record: the consent, the operator's award thresholds, the key
/// that pseudonymises the certificate serials (<c>spec/40 §9</c>) and the record of the ministry
/// watch-list checks (<c>spec/40 §7</c>).
/// </summary>
/// <param name="HashKey">
/// The installation key that pseudonymises the certificate serials in the register — the base64 of 32
/// random bytes, one per installation.
/// </param>
/// <param name="LastCheckDay">
/// The day of the last ministry watch-list check (<c>spec/40 §7</c>) — together with
/// <paramref name="LastCheck"/>.
/// </param>
/// <param name="AutoAdd">
/// Whether a fetched watch list is merged into the register by itself: on, it is (the default); off,
/// the fetched directory waits for an explicit merge.
/// </param>
public sealed record RegisterSettings(
    bool Consent,
    string ConsentNotice,
    RegisterThresholds Thresholds,
    DateTimeOffset? LastCheck,
    DateOnly? LastCheckDay,
    string? HashKey,
    IReadOnlyList<string> Declined,
    bool AutoAdd = true)
{
    /// <summary>The absolute ceiling on <see cref="Declined"/> (<c>spec/40 §4</c>).</summary>
    public const int MaxDeclined = 32;
    /// <summary>
    /// Consent to configure this machine as one that may sign a certificate under an OASP consent.
    /// A record of consent: this flag only records that the certification notice was read.
    /// </summary>
    public bool Consent { get; init; } = Consent;
    /// <summary>
    /// Which notice version was accepted — <c>spec/40 §3</c>; empty if not accepted.
    /// Only the current version counts: an older acceptance is as if no notice had been accepted.
    /// </summary>
    public string ConsentNotice { get; init; } = ConsentNotice;
    /// <summary>Award thresholds: max additional durations, and remaining days from which a re-award is allowed
    /// (configurable; <c>spec/40 §2</c>).</summary>
    public RegisterThresholds Thresholds { get; init; } = Thresholds;
    /// <summary>
    /// The moment of the last ministry watch-list check (<c>spec/40 §7</c>). Together with
    /// <see cref="LastCheckDay"/>.
    /// </summary>
    public DateTimeOffset? LastCheck { get; init; } = LastCheck;
    /// <summary>Day of the last ministry watch-list check; <c>null</c> = it has not been performed (<c>spec/40 §7</c>).</summary>
    public DateOnly? LastCheckDay { get; init; } = LastCheckDay;
    /// <summary>Installation key for pseudonymising the certificate serial; see <see cref="HashKeyBytes"/>
    /// (the base64 form is the storage format).</summary>
    public string? HashKey { get; init; } = HashKey;
    /// <summary>
    /// A local buffer of declined plates (<c>spec/40 §7</c>).
    /// </summary>
    public IReadOnlyList<string> Declined { get; init; } = Declined;

    /// <summary>
    /// Whether a fetched watch list is merged automatically (see the record comment).
    /// </summary>
    public bool AutoAdd { get; init; } = AutoAdd;

    /// <summary>Whether consent was given to the notice version this program ships (<c>spec/00 §14</c>).</summary>
    public bool CurrentConsent =>
        Consent && ConsentNotice == "1.4";

    /// <summary>Generates a fresh installation key (32 CSPRNG bytes, base64); see <see cref="HashKeyBytes"/>.</summary>
    public static string NewHashKey() =>
        Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// The raw installation key for serial pseudonymisation (<c>spec/40 §9</c>).
    /// <c>null</c> if <see cref="HashKey"/> is absent or its byte length is not 32.
    /// </summary>
    public byte[]? HashKeyBytes()
    {
        // Any value that is not valid base64 or does not decode to exactly 32 bytes counts as no
        // key. Callers therefore never receive a short or malformed key.
        if (HashKey is null) return null;
        try
        {
            byte[] raw = Convert.FromBase64String(HashKey);
            return raw.Length == 32 ? raw : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Only the consent, notice and AutoAdd values are printed; HashKey and Declined do not appear
    /// in the text.
    /// </summary>
    public override string ToString() =>
        $"RegisterSettings {{ Consent = {Consent}, Notice = {ConsentNotice}, AutoAdd = {AutoAdd} }}";

    /// <summary>
    /// The default has no consent, no key and an empty Declined list, with AutoAdd on.
    /// </summary>
    public static RegisterSettings Default { get; } =
        new(false, "", RegisterThresholds.Default, null, null, null, Array.Empty<string>(), true);
}

/// <summary>
/// A real register-store adapter: a volatile one — lost on restart. <c>ComponentRequiredRegister</c>
/// remembers nothing and offers an empty list; this adapter lives for the process and keeps what it
/// is given.
/// </summary>
public sealed class InMemoryCertificateRegister(
    RegisterSettings? settings = null,
    IEnumerable<RegisterRecord>? records = null) : ICertificateRegister
{
    private RegisterSettings _settings = settings ?? RegisterSettings.Default;
    /// <summary>
    /// The incoming sequence is copied, so the caller's collection is never shared with the store.
    /// </summary>
    private readonly List<RegisterRecord> _records = [.. records ?? []];
    private readonly List<NoticeMark> _marks = [];

    /// <summary>
    /// Returns a snapshot array, so callers cannot change the store and later changes do not show
    /// up in it.
    /// </summary>
    public IReadOnlyList<RegisterRecord> LoadRecords() => _records.ToArray();

    public void SaveRecord(RegisterRecord record)
    {
        // A serial hash may belong to only one record id; resaving the same id with its own hash
        // passes. Records without a hash are never checked against each other.
        if (record.SerialHash is { } h && _records.Any(r => r.Id != record.Id && r.SerialHash == h))
            throw new InvalidOperationException("REGISTER_SERIAL_DUPLICATE");
        int i = _records.FindIndex(r => r.Id == record.Id);
        // Upsert by id: an existing id is overwritten in place and keeps its position, and a new
        // id is appended.
        if (i >= 0) _records[i] = record; else _records.Add(record);
    }

    public void ReplaceRecord(RegisterRecord older, RegisterRecord newer)
    {
        if (_records.All(r => r.Id != older.Id)) throw new InvalidOperationException("REGISTER_RECORD_UNKNOWN");
        // The newer record is saved first, so if its serial hash is refused the older record is
        // left unchanged. Only after that is the older one linked to it and stamped with the newer
        // record's update time.
        SaveRecord(newer);
        SaveRecord(older with { ReplacedBy = newer.Id, RenewalStep = 4, UpdatedAt = newer.UpdatedAt });
    }

    public int DeleteRecord(string id)
    {
        // Collects the whole predecessor chain. Any record whose ReplacedBy points into the set
        // joins it, and this repeats until nothing new is added. For example, with A replaced by B
        // and B replaced by C, deleting C removes all three.
        var chain = new HashSet<string>(StringComparer.Ordinal) { id };
        bool grew;
        do
        {
            grew = false;
            // The matches are copied with ToArray so the set can grow while this pass is running.
            // The !Contains test stops a cycle from looping forever.
            foreach (var r in _records.Where(r => r.ReplacedBy is not null && chain.Contains(r.ReplacedBy) && !chain.Contains(r.Id)).ToArray())
                grew |= chain.Add(r.Id);
        } while (grew);
        int removed = _records.RemoveAll(r => chain.Contains(r.Id));
        // Notice marks that belong to removed records go with them. The return value counts
        // records only.
        _marks.RemoveAll(m => chain.Contains(m.RecordId));
        return removed;
    }

    public void DeleteAll() { _records.Clear(); _marks.Clear(); }

    public IReadOnlyList<NoticeMark> LoadNoticeMarks() => _marks.ToArray();

    public void AddNoticeMarks(IReadOnlyList<NoticeMark> marks, DateTimeOffset at)
    {
        // A mark is kept only if its record exists and an equal mark is not already stored.
        // Duplicates within the same batch are also dropped, because each added mark is seen by
        // later Contains checks.
        foreach (var mark in marks)
            if (!_marks.Contains(mark) && _records.Any(r => r.Id == mark.RecordId))
                _marks.Add(mark);
    }

    public RegisterSettings LoadRegisterSettings() => _settings;

    public void SaveRegisterSettings(RegisterSettings settings) => _settings = settings;

    /// <summary>The whole-file reconciliation, memory flavour: the record ids must be distinct, then the
    /// two collections and the settings are the body (<c>spec/41 §1</c>).</summary>
    public void ReplaceAll(IReadOnlyList<RegisterRecord> records, IReadOnlyList<NoticeMark> notices,
        RegisterSettings settings)
    {
        // Ids are validated before anything is cleared, so a rejected call leaves records, marks
        // and settings as they were.
        if (records.Select(r => r.Id).Distinct(StringComparer.Ordinal).Count() != records.Count)
            throw new InvalidOperationException("REGISTER_CONSTRAINT");
        _records.Clear();
        _records.AddRange(records);
        _marks.Clear();
        // Incoming marks are filtered the same way AddNoticeMarks filters them: each must point to
        // a record in the new set, and duplicates are removed.
        _marks.AddRange(notices.Where(n => records.Any(r => r.Id == n.RecordId)).Distinct());
        _settings = settings;
    }
}

/// <summary>
/// A message-only register implementation for a machine without authorisation: reading returns
/// nothing, every save is refused with <see cref="Code"/> (<c>spec/40 §8</c>).
/// </summary>
public sealed class ComponentRequiredRegister(string reason) : ICertificateRegister
{
    public const string Code = "REGISTER_COMPONENT_REQUIRED";
    public string Reason { get; } = reason;

    /// <summary>
    /// Reads succeed and return empty results, so the program can show a register without the
    /// component, while every write throws Code.
    /// </summary>
    public IReadOnlyList<RegisterRecord> LoadRecords() => Array.Empty<RegisterRecord>();
    public void SaveRecord(RegisterRecord record) => throw new InvalidOperationException(Code);
    public void ReplaceRecord(RegisterRecord older, RegisterRecord newer) => throw new InvalidOperationException(Code);
    public int DeleteRecord(string id) => throw new InvalidOperationException(Code);
    public void DeleteAll() => throw new InvalidOperationException(Code);
    public IReadOnlyList<NoticeMark> LoadNoticeMarks() => Array.Empty<NoticeMark>();
    /// <summary>
    /// Notice marks are silently ignored here instead of throwing.
    /// </summary>
    public void AddNoticeMarks(IReadOnlyList<NoticeMark> marks, DateTimeOffset at) { /* inert */ }
    public RegisterSettings LoadRegisterSettings() => RegisterSettings.Default;
    public void SaveRegisterSettings(RegisterSettings settings) => throw new InvalidOperationException(Code);
    public void ReplaceAll(IReadOnlyList<RegisterRecord> records, IReadOnlyList<NoticeMark> notices,
        RegisterSettings settings) => throw new InvalidOperationException(Code);
}
