/*
 * Free text block with font, style, color, alignment and box styling: background, border, padding,
 * corner radius and line spacing. The display name checks IsStamp first; otherwise it is plain
 * text when Background is null and the overwritten label when Background is set, so a whiteout
 * text is recognized by its Background.
 */
namespace SymeVel.Core.Model;

public enum TextAlign { Left, Center, Right }

/// <summary>A free text block.</summary>
public sealed class TextObject : EditObject
{
    public string Text { get; set; } = "";
    public string FontFamily { get; set; } = "Arial";
    public double FontSize { get; set; } = 12;
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public bool Underline { get; set; }
    public uint Color { get; set; }
    public TextAlign Align { get; set; } = TextAlign.Left;
    /// <summary>Non-null → draw a background rectangle (used by "Überschreiben" whiteout).</summary>
    public uint? Background { get; set; }
    public uint? BorderColor { get; set; }
    public double BorderWidth { get; set; } = 1;
    public double Padding { get; set; } = 2;
    public double CornerRadius { get; set; }
    public double LineSpacing { get; set; } = 1.15;
    public bool IsStamp { get; set; }

    public override string DisplayName => IsStamp ? "Stempel"
        : Background is null ? "Text" : "Text (überschrieben)";
}
