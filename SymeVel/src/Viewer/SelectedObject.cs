using SymeVel.Core.Model;

namespace SymeVel.Viewer;

/// <summary>Identifies a saveable object — always together with its page. Services take this pair
/// so they can work on any open tab, not just the active one.</summary>
public sealed record SelectedObject(PageEntry Page, EditObject Object);
