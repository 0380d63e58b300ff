/*
 * Record for a versioned, expiring broker request tied to a plan hash and consent.
 */
namespace BraviVo.Core;
public sealed record BrokerRequest(int ProtocolVersion,string RequestId,string Operation,string PlanId,string PlanHash,Consent Consent,DateTimeOffset ExpiresAt);
