namespace SymeVel.Core.Model;

/// <summary>A rectangle in page points, top-left origin (y-down).</summary>
public readonly record struct RectD(double X, double Y, double Width, double Height)
{
    public static RectD Empty => default;
    public double Right => X + Width;
    public double Bottom => Y + Height;
    public double CenterX => X + Width / 2;
    public double CenterY => Y + Height / 2;
    public bool IsEmpty => Width <= 0 || Height <= 0;

    /// <summary>The rectangle spanned by two corners given in any order.</summary>
    public static RectD FromPoints(double x1, double y1, double x2, double y2)
        => new(Math.Min(x1, x2), Math.Min(y1, y2), Math.Abs(x2 - x1), Math.Abs(y2 - y1));

    public RectD Inflate(double d) => new(X - d, Y - d, Width + 2 * d, Height + 2 * d);
    public RectD Offset(double dx, double dy) => this with { X = X + dx, Y = Y + dy };
    public bool Contains(double x, double y) => x >= X && x <= Right && y >= Y && y <= Bottom;
    public bool IntersectsWith(RectD r) => r.X < Right && X < r.Right && r.Y < Bottom && Y < r.Bottom;
    public RectD Union(RectD r) => FromPoints(Math.Min(X, r.X), Math.Min(Y, r.Y), Math.Max(Right, r.Right), Math.Max(Bottom, r.Bottom));
}

/// <summary>A PDF rectangle in user space (y-up): lower-left and upper-right corners.</summary>
public readonly record struct PdfBox(double Left, double Bottom, double Right, double Top)
{
    public double Width => Right - Left;
    public double Height => Top - Bottom;

    /// <summary>The same box with Left ≤ Right and Bottom ≤ Top.</summary>
    public PdfBox Normalize() => new(Math.Min(Left, Right), Math.Min(Bottom, Top), Math.Max(Left, Right), Math.Max(Bottom, Top));
}

/// <summary>
/// An affine transform in PDF order (x' = A·x + C·y + E, y' = B·x + D·y + F).
/// </summary>
public readonly record struct Matrix2D(double A, double B, double C, double D, double E, double F)
{
    public static Matrix2D Identity => new(1, 0, 0, 1, 0, 0);
    public static Matrix2D Scale(double sx, double sy) => new(sx, 0, 0, sy, 0, 0);
    public static Matrix2D Translate(double dx, double dy) => new(1, 0, 0, 1, dx, dy);

    /// <summary>Clockwise turn by a multiple of 90° in y-down page space.</summary>
    public static Matrix2D RotateQuarter(int degrees) => ((degrees % 360 + 360) % 360) switch
    {
        90 => new(0, 1, -1, 0, 0, 0),
        180 => new(-1, 0, 0, -1, 0, 0),
        270 => new(0, -1, 1, 0, 0, 0),
        _ => Identity,
    };

    /// <summary>Applies this matrix first, then outer.</summary>
    public Matrix2D Then(Matrix2D outer) => new(
        A * outer.A + B * outer.C,
        A * outer.B + B * outer.D,
        C * outer.A + D * outer.C,
        C * outer.B + D * outer.D,
        E * outer.A + F * outer.C + outer.E,
        E * outer.B + F * outer.D + outer.F);

    public (double X, double Y) Transform(double x, double y) => (A * x + C * y + E, B * x + D * y + F);

    public Matrix2D Invert()
    {
        var det = A * D - B * C;
        return new(D / det, -B / det, -C / det, A / det, (C * F - D * E) / det, (B * E - A * F) / det);
    }
}

/// <summary>One visual occurrence (widget annotation) of a form field on a page.</summary>
public sealed class FormWidget(FormField field, PageEntry? page)
{
    public FormField Field { get; set; } = field;
    public PageEntry? Page { get; set; } = page;
    /// <summary>Page-space bounds (y-down).</summary>
    public RectD Bounds { get; set; }
    public int Rotation { get; set; }
    /// <summary>On-state name of a check box or radio widget.</summary>
    public string ExportValue { get; set; } = "";
    /// <summary>Index of the widget annotation on its source page; -1 for a widget made in this session.</summary>
    public int AnnotIndex { get; set; } = -1;
    public bool IsHidden { get; set; }
    public bool IsNew => AnnotIndex < 0;
    /// <summary>Moved, resized or placed on another page since loading.</summary>
    public bool GeometryChanged { get; set; }
}
