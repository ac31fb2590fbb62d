/*
 * Shape object for rectangle, ellipse, line or arrow, with optional stroke and fill colors and
 * Start and End points. IsWhiteout overrides the display name regardless of Kind, and an unmatched
 * Kind falls back to the rectangle label.
 */
namespace SymeVel.Core.Model;

public enum ShapeKind { Rectangle, Ellipse, Line, Arrow }

/// <summary>Rectangle / ellipse / line / arrow.</summary>
public sealed class ShapeObject : EditObject
{
    public ShapeKind Kind { get; set; } = ShapeKind.Rectangle;
    public uint? StrokeColor { get; set; } = 0x00E11D48;
    public uint? FillColor { get; set; }
    public double StrokeWidth { get; set; } = 2;
    public PointD Start { get; set; } = new(0, 0);
    public PointD End { get; set; } = new(1, 1);
    public bool IsWhiteout { get; set; }

    public override string DisplayName => IsWhiteout ? "Abdeckung" : Kind switch
    {
        ShapeKind.Ellipse => "Ellipse",
        ShapeKind.Line => "Linie",
        ShapeKind.Arrow => "Pfeil",
        _ => "Rechteck",
    };
}
