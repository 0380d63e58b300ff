/*
 * Immutable record holding a provider's identity, module location, worker architecture, publisher
 * SHA-256 values, source and lab-verification date.
 */
using System.Collections.Generic;

namespace BraviVo.Core;

public sealed record ProviderProfile(
    string Id,
    string Family,
    ModuleRoot ModuleRoot,
    string ModulePath,
    WorkerArchitecture Architecture,
    IReadOnlyList<string> PublisherSha256,
    string Source,
    System.DateOnly LabVerifiedAt);
