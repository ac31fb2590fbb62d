using SymeVel.Core.Model;

namespace SymeVel.Viewer;

/// <summary>The editor "nib" — defaults for objects that haven't been created yet, shown in the
/// tool bar / property panel while a creation tool is active. Values are packed 0xRRGGBB like the
/// model so we don't need a separate colour type.</summary>
public sealed class EditorDefaults
{
    public string FontFamily { get; set; } = "Arial";
    public double FontSize { get; set; } = 12;
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    /// <summary>
    /// Colours are packed 0xRRGGBB with no alpha byte. Use Wpf.ToColor or Wpf.Brush for display.
    /// </summary>
    public uint TextColor { get; set; } = 0x111827;

    public uint InkColor { get; set; } = 0x16348C;
    public double InkWidth { get; set; } = 2;

    public uint ShapeColor { get; set; } = 0xE11D48;
    public double ShapeWidth { get; set; } = 2;
    public uint? ShapeFill { get; set; }                // null = outline only

    public uint HighlightColor { get; set; } = 0xFFE500;
    public uint NoteColor { get; set; } = 0xFFC24D;

    public PendingImage? PendingImage { get; set; }     // image/signature awaiting placement
    public TextObject? PendingStamp { get; set; }      // preset stamp awaiting placement
}

/// <summary>A decoded image ready to place: the original encoded bytes (PNG/JPEG)
/// plus a WPF bitmap for the on-screen ghost / preview.</summary>
public sealed class PendingImage
{
    /// <summary>
    /// Data holds the encoded file bytes. Preview is only for on-screen display and may be null.
    /// </summary>
    public required byte[] Data { get; init; }
    public required int PixelWidth { get; init; }
    public required int PixelHeight { get; init; }
    public bool IsSignature { get; init; }
    public System.Windows.Media.Imaging.BitmapSource? Preview { get; init; }
    /// <summary>
    /// This is in points. For example, 160 pt × 25.4 / 72 ≈ 56.4 mm.
    /// </summary>
    public double DefaultWidth { get; init; } = 160;    // pt
}
