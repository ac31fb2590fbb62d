/*
 * Names form field kinds and the AcroForm bits used to read a field's Ff flag value.
 */
namespace SymeVel.Core.Model;

/// <summary>
/// The values 0 to 7 line up with the field-type codes pdfium reports, so member order matters.
/// </summary>
public enum FormFieldKind
{
    Unknown,
    PushButton,
    CheckBox,
    RadioButton,
    ComboBox,
    ListBox,
    Text,
    Signature
}

/// AcroForm-Feldflags (PDF-Referenz).
public static class FormFlags
{
    public const int ReadOnly = 1;
    public const int Required = 1 << 1;
    public const int NoExport = 1 << 2;
    public const int Multiline = 1 << 12;      // Textfeld: mehrzeilig
    public const int Password = 1 << 13;
    public const int NoToggleToOff = 1 << 14;  // Radio: nicht abwählbar
    public const int Radio = 1 << 15;
    public const int PushButton = 1 << 16;
    /// <summary>
    /// Has the same bit value as RichText: on radio buttons it links widgets sharing an export
    /// value, on text fields it means rich text, so check the field kind first.
    /// </summary>
    public const int RadiosInUnison = 1 << 25;
    public const int Combo = 1 << 17;          // Choice: Dropdown
    public const int Edit = 1 << 18;           // Combo: editierbar
    public const int Sort = 1 << 19;
    public const int MultiSelect = 1 << 21;    // ListBox
    public const int FileSelect = 1 << 20;
    public const int DoNotSpellCheck = 1 << 22;
    public const int DoNotScroll = 1 << 23;
    public const int Comb = 1 << 24;           // Text: Kästchen
    public const int RichText = 1 << 25;
    public const int CommitOnSelChange = 1 << 26;
}
