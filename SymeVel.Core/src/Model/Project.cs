/*
 * PageGeometry converts between PDF user space, where y runs up, and page space, whose origin is
 * the top-left of Box with y running down. It also builds display matrices for rotation. CopyFrom
 * copies editable properties between edit objects of the same type.
 */
using System.Reflection;
using SymeVel.Core.Pdfium;

namespace SymeVel.Core.Model;

public readonly record struct PageGeometry(PdfBox Box, int BaseRotation)
{
    public double Width => Box.Width;
    public double Height => Box.Height;

    /// <summary>User-Space → Seitenkoordinaten (y nach unten).</summary>
    public RectD ToPageSpace(PdfBox user)
    {
        var n = user.Normalize();
        // With Box.Left 0 and Box.Top 842, a normalized user rect with left 100 and top 800 lands
        // at page position (100, 42).
        return new RectD(n.Left - Box.Left, Box.Top - n.Top, n.Width, n.Height);
    }

    public PdfBox ToUserSpace(RectD r) => new(Box.Left + r.X, Box.Top - r.Bottom, Box.Left + r.Right, Box.Top - r.Y);
    public (double X, double Y) PointToUser(double x, double y) => (Box.Left + x, Box.Top - y);
    public (double X, double Y) PointToPage(double ux, double uy) => (ux - Box.Left, Box.Top - uy);

    /// <summary>Seite → Benutzerraum (Drehung nicht eingerechnet).</summary>
    public Matrix2D PageToUser => new(1, 0, 0, -1, Box.Left, Box.Top);

    public (double W, double H) DisplaySize(int rotation)
        => (rotation / 90 % 2 == 1) ? (Height, Width) : (Width, Height);

    /// <summary>Seite → Anzeigeraum, im Uhrzeigersinn um rotation gedreht.</summary>
    public Matrix2D PageToDisplay(int rotation) => ((rotation % 360 + 360) % 360) switch
    {
        90 => new Matrix2D(0, 1, -1, 0, Height, 0),
        180 => new Matrix2D(-1, 0, 0, -1, Width, Height),
        270 => new Matrix2D(0, -1, 1, 0, 0, Width),
        _ => Matrix2D.Identity,
    };
}

public static class EditObjectExtensions
{
    /// <summary>
    /// The property list for each type is cached here and shared by all callers, so access to it
    /// goes through the lock.
    /// </summary>
    private static readonly Dictionary<Type, PropertyInfo[]> Props = new();

    /// <summary>Kopiert alle beschreibbaren Eigenschaften des Typs (außer Id) von source auf target.</summary>
    public static void CopyFrom(this EditObject target, EditObject source)
    {
        if (target.GetType() != source.GetType()) throw new ArgumentException("Typen stimmen nicht überein.");
        var snapshot = source.Clone();
        PropertyInfo[] list;
        lock (Props)
        {
            if (!Props.TryGetValue(target.GetType(), out list!))
            {
                list = target.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(p => p.CanRead && p.CanWrite && p.Name != nameof(EditObject.Id) && p.GetSetMethod() is not null).ToArray();
                Props[target.GetType()] = list;
            }
        }
        // Values are read from source.Clone() rather than from source itself, and they are set
        // outside the lock.
        foreach (var p in list) p.SetValue(target, p.GetValue(snapshot));
    }
}
