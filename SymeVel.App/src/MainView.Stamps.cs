namespace SymeVel.App;

public sealed partial class MainView
{
    /// The stamp menu's items: text and colour (RGB).
    private static readonly (string Text, uint Color)[] Stamps =
    {
        ("Genehmigt", 0x059669), ("Abgelehnt", 0xDC2626), ("Entwurf", 0x2563EB),
        ("Vertraulich", 0xDC2626), ("Erledigt", 0x059669), ("Geprüft", 0x7C3AED),
        ("Kopie", 0x6B7280), ("Eingegangen", 0x0E7490),
    };
}
