/*
 * Freehand object of strokes, each a point list, with one color and width; cloning copies each
 * stroke list.
 */
namespace SymeVel.Core.Model;

/// <summary>Freehand strokes (pen tool).</summary>
public sealed class InkObject : EditObject
{
    public List<List<PointD>> Strokes { get; set; } = [];
    public uint Color { get; set; } = 0x001E3A8A;
    public double StrokeWidth { get; set; } = 2;

    protected override void CloneDeep() =>
        Strokes = [.. Strokes.Select(s => s.ToList())];

    public override string DisplayName => "Freihand";
}
