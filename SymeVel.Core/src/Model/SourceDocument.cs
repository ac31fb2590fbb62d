/*
 * SourceDocument keeps the file bytes and password, and its constructor opens a PdfiumDocument
 * renderer with editable widgets hidden. Dispose releases that renderer. PageEntry points at one
 * page of a source by index, or at no source for a blank page, and adds the user's extra rotation
 * and edit objects.
 */
using SymeVel.Core.Pdfium;

namespace SymeVel.Core.Model;

/// <summary>Geladene Quelldatei mit geöffnetem Renderer-Handle.</summary>
public sealed class SourceDocument : IDisposable
{
    /// <summary>
    /// Each instance gets a fresh Guid, so two loads of the same bytes stay distinct.
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();

    public SourceDocument(byte[] bytes, string? password, string name)
    {
        Bytes = bytes;
        Password = password;
        Name = name;
        Renderer = PdfiumDocument.Load(bytes, password, hideEditableWidgets: true);
    }

    public byte[] Bytes { get; }
    public string? Password { get; }
    public string Name { get; }
    public PdfiumDocument Renderer { get; }
    public int PageCount => Renderer.PageCount;

    public void Dispose() => Renderer.Dispose();
    public override string ToString() => Name;
}

/// <summary>Eine Seite des Projekts: Referenz auf Quelle und Index, Geometrie der Kopie.</summary>
public sealed class PageEntry
{
    public Guid Id { get; } = Guid.NewGuid();

    public PageEntry(SourceDocument? source, int sourceIndex, PageGeometry geometry)
    {
        Source = source;
        SourceIndex = sourceIndex;
        Geometry = geometry;
    }

    /// <summary>null = Leerseite.</summary>
    public SourceDocument? Source { get; }
    public int SourceIndex { get; }
    public PageGeometry Geometry { get; }
    public int ExtraRotation { get; set; }
    public bool ShowWidgets { get; set; } = true;
    public List<EditObject> Objects { get; } = new();

    /// <summary>
    /// Base and extra rotation are summed and normalized to 0..359, so a base of 90 with an extra
    /// of -180 gives 270.
    /// </summary>
    public int Rotation => ((Geometry.BaseRotation + ExtraRotation) % 360 + 360) % 360;
    public bool IsBlank => Source is null;
    public (double W, double H) DisplaySize => Geometry.DisplaySize(Rotation);

    /// <summary>Matrix: Seitenkoordinaten → Anzeigekoordinaten (y abwärts).</summary>
    public Matrix2D PageToDisplay => Geometry.PageToDisplay(Rotation);

    public PageEntry CloneAsDuplicate()
    {
        // The copy shares the same SourceDocument and geometry, turns widgets off, and holds a
        // duplicate of each edit object.
        var p = new PageEntry(Source, SourceIndex, Geometry) { ExtraRotation = ExtraRotation, ShowWidgets = false };
        foreach (var o in Objects) p.Objects.Add(o.Duplicate());
        return p;
    }
}
