using SymeVel.Core.Model;

namespace SymeVel.Core.Session;

/// <summary>One search match: the page, the match's offset and length in the page text, its line rects and some context.</summary>
public sealed record SearchHit(PageEntry Page, int Start, int Length, IReadOnlyList<RectD> Rects, string Context);
