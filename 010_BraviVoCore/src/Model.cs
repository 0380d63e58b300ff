namespace BraviVo.Core;

using System;
using System.Collections.Generic;
using System.Linq;

// ---- License ----

// Validity window of a helper's license.
public sealed record LicenseValidity(DateOnly Start, DateOnly End);

public sealed record LicenseRead(bool Present, LicenseValidity Validity);

// Both places a helper can carry a license.
public sealed record HelperLicenseEvidence(LicenseRead File, LicenseRead Embedded);

/// <summary>
/// License defaults to null when no evidence was gathered.
/// </summary>
public sealed record HelperObservation(string Id, HelperRuntime State, string Code,
    HelperLicenseEvidence License = null);

// Catalog-wide data that is not a helper: the stamp (recorded sequence),
// the Java Web Start trusted-publisher codes, and the pinned Chrome
// runtime.
public sealed record HelperCatalog(long Sequence, IReadOnlyList<HelperProfile> Helpers,
    IReadOnlyList<string> JavaWebStartPublisherSha256, BrowserProgram Chrome = null) {
    /// <summary>
    /// Matches ids by exact ordinal comparison, so case or culture never makes two ids equal;
    /// returns null when no helper has the id, and the first match when ids repeat.
    /// </summary>
    public HelperProfile Find(string id) => Helpers.FirstOrDefault(h => string.Equals(h.Id, id, StringComparison.Ordinal));

    /// <summary>
    /// Shared instance with sequence zero, no helpers, no publisher codes and no pinned browser.
    /// </summary>
    public static HelperCatalog Empty { get; } = new(0, [], []);
}
