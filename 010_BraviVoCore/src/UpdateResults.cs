/*
 * Result records for update check, staging and outcome, each a code plus optional details.
 */
namespace BraviVo.Core;
public sealed record UpdateCheckResult(string Code,ReleaseOffer? Offer);
public sealed record UpdateStageResult(string Code,string? Version=null,string? Directory=null,string? SumsSha256=null);
public sealed record UpdateOutcome(string Code,string? Version);
