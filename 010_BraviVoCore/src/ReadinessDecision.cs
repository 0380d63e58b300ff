/*
 * Immutable readiness outcome with a code and message; SelectedSessionId defaults to null when
 * omitted.
 */
namespace BraviVo.Core;

public sealed record ReadinessDecision(
    Readiness State,
    string Code,
    string Message,
    string? SelectedSessionId = null);
