namespace SymeVel.Core.Model;

/// <summary>
/// Base for a movable, resizable, rotatable edit object. Geometry is in page points with top-left
/// origin (y-down). Rotation is 90° steps clockwise.
/// </summary>
public abstract class EditObject
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public abstract string DisplayName { get; }

    /// <summary>Axis-aligned page bounds of the rotated object.</summary>
    public RectD Bounds { get; set; }
    /// <summary>Rotation in degrees clockwise; multiples of 90 only.</summary>
    public int Rotation { get; set; }
    public bool Locked { get; set; }
    public double Opacity { get; set; } = 1.0;

    /// <summary>Size of the unrotated object; width and height are swapped for 90° and 270°.</summary>
    public (double W, double H) LocalSize => Rotation / 90 % 2 == 1
        ? (Bounds.Height, Bounds.Width)
        : (Bounds.Width, Bounds.Height);

    /// <summary>Transform from local object space (unrotated, origin at its center) to page space.</summary>
    public Matrix2D LocalToPage
    {
        get
        {
            var (w, h) = LocalSize;
            // Order matters: center the unrotated object on the origin, rotate it about that
            // center, then move it to the page center of Bounds.
            var m = Matrix2D.Translate(-w / 2, -h / 2);
            m = m.Then(Matrix2D.RotateQuarter(Rotation));
            return m.Then(Matrix2D.Translate(Bounds.CenterX, Bounds.CenterY));
        }
    }

    /// <summary>
    /// Inverse of LocalSize. For example, a 100×40 object rotated 90° about center (50,50) gets
    /// bounds (30,0,40,100).
    /// </summary>
    public static RectD BoundsFor(double centerX, double centerY, double localWidth, double localHeight, int rotation)
    {
        var swap = rotation / 90 % 2 == 1;
        var w = swap ? localHeight : localWidth;
        var h = swap ? localWidth : localHeight;
        return new RectD(centerX - w / 2, centerY - h / 2, w, h);
    }

    public EditObject Clone()
    {
        // MemberwiseClone keeps the same Id. CloneDeep lets subclasses copy mutable lists that
        // would otherwise be shared with the original.
        var copy = (EditObject)MemberwiseClone();
        copy.CloneDeep();
        return copy;
    }

    /// <summary>Insertion copy (paste/duplicate): deep clone with a NEW identity.</summary>
    public EditObject Duplicate() => Clone().WithNewId();

    private EditObject WithNewId()
    {
        var copy = (EditObject)MemberwiseClone();
        // Id has only an init accessor, so it is set through reflection on the copy. This copy
        // shares lists with the deep clone it came from, which Duplicate discards.
        typeof(EditObject).GetProperty(nameof(Id))!.SetValue(copy, Guid.NewGuid());
        return copy;
    }

    protected virtual void CloneDeep() { }

    /// <summary>True for objects that are always annotations.</summary>
    public virtual bool AlwaysAnnotation => false;
}
