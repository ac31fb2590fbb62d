using Avalonia;
using Avalonia.VisualTree;

namespace SymeVel.App;

/// <summary>Visual-tree ancestry that stays within abstract Visual/StyledElement types (no TemplateResult vs Control).</summary>
internal static class VisualHelpers
{
    public static bool IsSelfOrDescendantOf(this Visual v, Visual ancestor)
    {
        for (Visual? current = v; current != null; current = current.GetVisualParent())
        {
            if (current == ancestor) return true;
        }
        return false;
    }
}
