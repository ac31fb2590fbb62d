using SymeVel.Core.Model;

namespace SymeVel.Core.Forms;

/// <summary>Ein aus dem PDF erkanntes Formularfeld mit Seite, Rechteck und Feldart.</summary>
public sealed class FieldDefinition
{
    public string Name { get; set; } = "";
    public FormFieldKind Kind { get; set; }
    public int PageIndex { get; set; }
    /// <summary>Rechteck des Felds auf der Seite.</summary>
    public RectD Bounds { get; set; }
    public bool Multiline { get; set; }
    public double FontSize { get; set; }
    /// <summary>Datumsformat, leer bei Freitext.</summary>
    public string DateFormat { get; set; } = "";
    /// <summary>Zulässige Werte der Auswahlliste, leer bei Freitext.</summary>
    public List<string> Options { get; set; } = new();
    /// <summary>
    /// Value a checked box or option reports.
    /// </summary>
    public string ExportValue { get; set; } = "";
    public string DefaultValue { get; set; } = "";
    /// <summary>Zelladresse des Felds.</summary>
    public string SourceCell { get; set; } = "";
    /// <summary>
    /// New fields are included by default.
    /// </summary>
    public bool Include { get; set; } = true;
    public string KindLabel => Kind switch
    {
        FormFieldKind.Text => DateFormat.Length > 0 ? "Datum" : Multiline ? "Mehrzeilig" : "Textfeld",
        FormFieldKind.CheckBox => "Kontrollkästchen",
        FormFieldKind.RadioButton => "Optionsfeld",
        FormFieldKind.ComboBox => "Auswahlliste",
        FormFieldKind.Signature => "Signaturfeld",
        _ => "Feld",
    };
}
