namespace SymeVel.Core.Model;

public enum MarkupKind { Highlight, Underline, StrikeOut }

/// <summary>A text-markup object over one or more text-line rects.</summary>
public sealed class MarkupObject : EditObject
{
    public MarkupKind Kind { get; set; } = MarkupKind.Highlight;
    public List<RectD> Rects { get; set; } = [];
    public uint Color { get; set; } = 0x00FFE500;
    /// <summary>The marked text.</summary>
    public string MarkedText { get; set; } = "";

    /// <summary>Maps every rect from the old Bounds onto the new bounds, scaling with them,
    /// and then moves Bounds.</summary>
    public void MoveTo(RectD newBounds)
    {
        var old = Bounds;
        // A zero old width or height keeps that scale at 1, which avoids dividing by zero. The
        // rects then only shift on that axis.
        var sx = old.Width > 0 ? newBounds.Width / old.Width : 1;
        var sy = old.Height > 0 ? newBounds.Height / old.Height : 1;
        // For example, old (0,0,100,20) and new (50,10,200,20) give sx=2. A rect (10,0,30,20) then
        // becomes (70,10,60,20).
        Rects = [.. Rects.Select(r => new RectD(
            newBounds.X + (r.X - old.X) * sx, newBounds.Y + (r.Y - old.Y) * sy,
            r.Width * sx, r.Height * sy))];
        // Set last because the mapping above reads the old Bounds.
        Bounds = newBounds;
    }

    /// <summary>
    /// A fresh list, so adding or replacing rects on the clone leaves the original unchanged.
    /// </summary>
    protected override void CloneDeep() => Rects = [.. Rects];

    public override string DisplayName => Kind switch
    {
        MarkupKind.Underline => "Unterstreichung",
        MarkupKind.StrikeOut => "Durchstreichung",
        _ => "Hervorhebung",
    };
}
