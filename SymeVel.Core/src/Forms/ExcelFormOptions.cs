namespace SymeVel.Core.Forms;

public sealed class ExcelFormOptions
{
    /// <summary>
    /// All recognition options default to on.
    /// </summary>
    public bool PlaceholderFields { get; set; } = true;
    public bool EmptyBorderedCells { get; set; } = true;
    public bool DataValidationLists { get; set; } = true;
    /// <summary>Zeichen ☐ und ☑ im Zellenwert statt Leerwert.</summary>
    public bool CheckboxSymbols { get; set; } = true;
    /// <summary>Beim Druck auf eine Seite Breite skaliert.</summary>
    public bool FitToWidth { get; set; } = true;
    /// <summary>Seitenausrichtung beim Ausdruck.</summary>
    public PageOrientationMode Orientation { get; set; }
    /// <summary>Druckgitter der Zellen mitdrucken.</summary>
    public bool PrintGridlines { get; set; }
    /// <summary>Seitenbreite in Punkt.</summary>
    public double PageWidth { get; set; } = 595.28;
    /// <summary>Seitenhöhe in Punkt, Gegenstück zu PageWidth.</summary>
    public double PageHeight { get; set; } = 841.89;
    /// <summary>Name des Arbeitsblatts.</summary>
    public string? SheetName { get; set; }
}
