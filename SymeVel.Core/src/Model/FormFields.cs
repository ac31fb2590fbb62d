namespace SymeVel.Core.Model;

/// <summary>Option einer Auswahlliste mit ihrem Auswahlzustand.</summary>
public sealed record ChoiceOption(string Label, bool Selected);

/// <summary>Rohdaten eines Formularfelds. Koordinaten liegen im User-Space; die Bindung von Zeichnung und Daten erfolgt über Seite und Annotationsindex der rohen Objektstruktur.</summary>
public sealed class FormFieldInfo
{
    /// <summary>
    /// PageIndex and AnnotIndex together tie this record to its widget annotation.
    /// </summary>
    public int PageIndex { get; init; }
    public int AnnotIndex { get; init; }
    public string FullName { get; init; } = "";
    public string AlternateName { get; init; } = "";
    public FormFieldKind Kind { get; init; }
    public int FieldFlags { get; init; }
    public int AnnotFlags { get; init; }
    public PdfBox Rect { get; init; }
    public string Value { get; init; } = "";
    public bool IsChecked { get; init; }
    public string ExportValue { get; init; } = "";
    /// <summary>/DA-Eintrag des Felds.</summary>
    public string DefaultAppearance { get; init; } = "";
    /// <summary>
    /// Unlike the init-only members, these four stay settable so they can be filled in after
    /// construction.
    /// </summary>
    public float FontSize { get; set; }
    public uint TextColor { get; set; }
    public int Alignment { get; set; }
    public int MaxLength { get; set; }
    /// <summary>
    /// Get-only. Options are added to this list in place.
    /// </summary>
    public List<ChoiceOption> Options { get; } = new();
    public int ControlIndex { get; init; }
    public int ControlCount { get; init; }
    /// <summary>Format-Skript des Feldes (z. B. AFNumber_Format).</summary>
    public string FormatScript { get; set; } = "";

    /// <summary>Feldarten, deren Inhalt der Bediener im Exemplar ändert (Exemplarpflege).</summary>
    public static bool IsEditableKind(FormFieldKind kind) => kind is FormFieldKind.Text or FormFieldKind.CheckBox
        or FormFieldKind.RadioButton or FormFieldKind.ComboBox or FormFieldKind.ListBox;
}
