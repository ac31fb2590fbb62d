/*
 * Image edit object with encoded bytes and pixel size; setting IsSignature switches its display
 * name to the signature label.
 */
namespace SymeVel.Core.Model;

/// <summary>An image (also used for signatures).</summary>
public sealed class ImageObject : EditObject
{
    public byte[] ImageData { get; set; } = [];
    public int PixelWidth { get; set; }
    public int PixelHeight { get; set; }
    public bool KeepAspectRatio { get; set; } = true;
    public bool IsSignature { get; set; }

    public override string DisplayName => IsSignature ? "Unterschrift" : "Bild";
}
