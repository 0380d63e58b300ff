/*
 * Immutable card-presence result for one reader; CardFamily is optional and defaults to null.
 */
namespace BraviVo.Core;

public sealed record ReaderObservation(
    string LocalId,
    CheckState CardPresence,
    string? CardFamily = null);
