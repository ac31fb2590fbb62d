using Avalonia.Media.Imaging;
using SymeVel.Core.Model;
using SymeVel.Core.Pdfium;

namespace SymeVel.App.Viewer;

/// <summary>Auftrag, eine Seite ganz oder als Ausschnitt in eine Bitmap zu rendern.</summary>
public sealed class RenderRequest
{
    /// <summary>
    /// Volatile because the flag is written and read on different threads without a lock.
    /// </summary>
    internal volatile bool Cancelled;
    public required PageEntry Page { get; init; }
    public required int FullWidth { get; init; }
    public required int FullHeight { get; init; }
    /// <summary>
    /// Null renders the whole page; otherwise a pixel crop of the FullWidth×FullHeight image.
    /// </summary>
    public PixelRect? Region { get; init; }
    public double Priority { get; init; }
    public required object Owner { get; init; }           // PageView — zum Abbrechen per Cancel
    public required string Kind { get; init; }            // "base" | "detail"
    public required Action<Bitmap?> Callback { get; init; }
}
