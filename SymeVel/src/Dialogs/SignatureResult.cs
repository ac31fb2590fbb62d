/*
 * Carries a drawn signature as PNG bytes with its pixel size, a name, and save and initials flags.
 */
namespace SymeVel.Dialogs;

public sealed class SignatureResult
{
    public required byte[] Png { get; init; }
    public required int PixelWidth { get; init; }
    public required int PixelHeight { get; init; }
    public string Name { get; init; } = "Unterschrift";
    public bool Save { get; init; }
    public bool IsInitials { get; init; }
}
