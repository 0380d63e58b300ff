using BraviVo.Esitleme;


namespace BraviVo.Presentation;

/// <summary>The chrome around <c>UpdateBox</c>'s sections: what the window says about the update itself.</summary>
/// <param name="State">What the update is doing.</param>
/// <param name="Product">The product name the headings read with.</param>
/// <param name="NewVersion">The version on offer.</param>
/// <param name="NewDate">When the version on offer was cut.</param>
/// <param name="Notes">The publisher's release notes.</param>
/// <param name="Downloaded">How many bytes have been fetched so far.</param>
/// <param name="Total">The file size in bytes; <c>null</c> where the server gave none.</param>
/// <param name="ErrorType">Why a failed update stopped.</param>
/// <param name="ErrorText">The text of the error.</param>
/// <param name="Lead">The sentence that can be spliced in behind the updater's name, or <c>null</c> for the plain heading.</param>
/// <param name="TextOverride">
/// A hand-written sentence that replaces <see cref="State"/>'s wording.
/// Null is everyone else's wording.</param>
public sealed record UpdateView(string State, string Product, string? NewVersion = null, string? NewDate = null, ReleaseNotes? Notes = null, long? Downloaded = null, long? Total = null, string? ErrorType = null, string? ErrorText = null, string? Lead = null, string? TextOverride = null);
