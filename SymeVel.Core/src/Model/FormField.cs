/*
 * Holds one form field's settings, its widgets, and the name, value and widgets as loaded, so that
 * change state can be derived: ValueChanged compares Value with OriginalValue, and IsNew checks
 * for a missing Source. Flags is a bit mask read and written through HasFlag, SetFlag and the Is*
 * properties. CaptureState and RestoreState form an undo pair: capture copies the settings and
 * each widget's page, bounds, export value and geometry flag into records, and restore writes them
 * back and rebuilds Widgets from the snapshot. Checkbox and radio state comes from Value matching
 * a widget's export value, and multi-select choices are newline-joined in Value.
 */
using System.Text.Json.Serialization;

namespace SymeVel.Core.Model;


/// <summary>
/// A named AcroForm field. Owns its widgets (the visual occurrences).
/// </summary>
public sealed class FormField
{
    public string Name { get; set; } = "";
    public FormFieldKind Kind { get; set; }
    /// <summary>Raw /Ff flags.</summary>
    public int Flags { get; set; }
    public string Tooltip { get; set; } = "";
    public string Value { get; set; } = "";
    public List<string> Options { get; set; } = [];
    public double FontSize { get; set; }
    public uint TextColor { get; set; }
    public TextAlign Align { get; set; }
    public int MaxLength { get; set; }
    public string DateFormat { get; set; } = "";
    public uint? BorderColor { get; set; }
    public uint? BackgroundColor { get; set; }

    public List<FormWidget> Widgets { get; } = [];

    /// <summary>Widgets, name and value as loaded.</summary>
    public List<FormWidget> OriginalWidgets { get; } = [];
    public string OriginalName { get; set; } = "";
    public string OriginalValue { get; set; } = "";

    public SourceDocument? Source { get; set; }
    /// <summary>True when the field has no source document.</summary>
    public bool IsNew => Source is null;
    /// <summary>Flags/tooltip/options/value/... changed.</summary>
    public bool PropertiesChanged { get; set; }
    /// <summary>
    /// Compared with OriginalValue, so typing the loaded text back in reads as unchanged; this is
    /// tracked apart from PropertiesChanged.
    /// </summary>
    public bool ValueChanged => Value != OriginalValue;
    public bool IsReadOnly => (Flags & FormFlags.ReadOnly) != 0;
    public bool IsRequired => (Flags & FormFlags.Required) != 0;
    public bool IsMultiline => HasFlag(FormFlags.Multiline);
    public bool IsComb => HasFlag(FormFlags.Comb);
    public bool IsPassword => HasFlag(FormFlags.Password);
    public bool IsEditableCombo => HasFlag(FormFlags.Edit);
    public bool IsMultiSelect => HasFlag(FormFlags.MultiSelect);

    public bool HasFlag(int flag) => (Flags & flag) != 0;
    /// <summary>
    /// ORs the bit in when on and clears it with AND-NOT when off, e.g. Flags 6 with SetFlag(2,
    /// false) gives 4, and SetFlag(1, true) then gives 5.
    /// </summary>
    public void SetFlag(int flag, bool on) => Flags = on ? Flags | flag : Flags & ~flag;
    /// <summary>True when a value-bearing field has no value.</summary>
    public bool IsEmpty => Kind is not FormFieldKind.PushButton and not FormFieldKind.Signature
        && string.IsNullOrEmpty(Value);

    /// <summary>
    /// Arm order matters: a Text field with a DateFormat is labelled as a date even when it is also
    /// multiline.
    /// </summary>
    public string KindLabel => Kind switch
    {
        FormFieldKind.Text when !string.IsNullOrEmpty(DateFormat) => "Datum",
        FormFieldKind.Text when IsMultiline => "Mehrzeilig",
        FormFieldKind.Text => "Textfeld",
        FormFieldKind.CheckBox => "Kontrollkästchen",
        FormFieldKind.RadioButton => "Optionsfeld",
        FormFieldKind.ComboBox => "Auswahlliste",
        FormFieldKind.ListBox => "Listenfeld",
        FormFieldKind.Signature => "Signaturfeld",
        FormFieldKind.PushButton => "Schaltfläche",
        _ => "Feld",
    };

    /// <summary>Undo snapshot of this field and its widgets.</summary>
    public FieldState CaptureState() => new(
        Name, Flags, Tooltip, Value, [.. Options], FontSize, TextColor, Align, MaxLength, DateFormat,
        BorderColor, BackgroundColor, PropertiesChanged,
        Widgets.Select(w => new WidgetState(w, w.Page, w.Bounds, w.ExportValue, w.GeometryChanged)).ToList());

    public void RestoreState(FieldState s)
    {
        Name = s.Name; Flags = s.Flags; Tooltip = s.Tooltip; Value = s.Value;
        // Options is copied rather than shared, so later edits to the field's list cannot alter
        // the snapshot.
        Options = [.. s.Options]; FontSize = s.FontSize; TextColor = s.TextColor; Align = s.Align;
        MaxLength = s.MaxLength; DateFormat = s.DateFormat; BorderColor = s.BorderColor;
        BackgroundColor = s.BackgroundColor; PropertiesChanged = s.PropertiesChanged;
        // Widgets is refilled from the snapshot, so widgets added after capture drop out and
        // removed ones return; the same widget objects are reused with their fields overwritten.
        Widgets.Clear();
        foreach (var ws in s.Widgets)
        {
            ws.Widget.Page = ws.Page;
            ws.Widget.Bounds = ws.Bounds;
            ws.Widget.ExportValue = ws.ExportValue;
            ws.Widget.GeometryChanged = ws.GeometryChanged;
            // Re-pointing the owner makes a widget that was moved to another field after the
            // capture belong to this field again.
            ws.Widget.Field = this;
            Widgets.Add(ws.Widget);
        }
    }

    /// <summary>Widget on/off state for checkbox/radio widgets.</summary>
    public bool IsWidgetOn(FormWidget w) => !string.IsNullOrEmpty(Value) && Value == w.ExportValue;
    /// <summary>
    /// An empty Value gives an empty list; "A\nB" gives ["A", "B"].
    /// </summary>
    public IReadOnlyList<string> SelectedValues => string.IsNullOrEmpty(Value)
        ? Array.Empty<string>() : Value.Split('\n');
}

/// <summary>Undo snapshot for one form field.</summary>
public sealed record FieldState(
    string Name, int Flags, string Tooltip, string Value, List<string> Options,
    double FontSize, uint TextColor, TextAlign Align, int MaxLength, string DateFormat,
    uint? BorderColor, uint? BackgroundColor, bool PropertiesChanged, List<WidgetState> Widgets);

public sealed record WidgetState(
    FormWidget Widget, PageEntry? Page, RectD Bounds, string ExportValue, bool GeometryChanged);
