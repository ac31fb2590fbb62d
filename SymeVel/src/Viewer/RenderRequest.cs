using System.Windows.Media.Imaging;
using SymeVel.Core.Model;
using SymeVel.Core.Pdfium;

namespace SymeVel.Viewer;

/// <summary>One render job for a document view: a page, a target raster size, and an optional region.</summary>
public sealed class RenderRequest
{
    /// <summary>
    /// Volatile so a cancellation written on one thread is seen by reads on another thread.
    /// </summary>
    internal volatile bool Cancelled;
    public required PageEntry Page { get; init; }
    public required int FullWidth { get; init; }
    public required int FullHeight { get; init; }
    /// <summary>
    /// Null renders the whole page; otherwise this is a pixel area within the FullWidth×FullHeight
    /// raster.
    /// </summary>
    public PixelRect? Region { get; init; }
    public double Priority { get; init; }
    public required object Owner { get; init; }
    public required string Kind { get; init; }
    public required Action<BitmapSource?> Callback { get; init; }
}
