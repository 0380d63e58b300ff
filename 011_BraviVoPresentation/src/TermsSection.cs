/*
 * Immutable record pairing a section heading with its paragraphs.
 */
using BraviVo.Core.Calculations;
using BraviVo.Esitleme;

namespace BraviVo.Presentation;

public sealed record TermsSection(string Heading, IReadOnlyList<string> Paragraphs);
