namespace SymeVel.Viewer;

/// <summary>Hint line and drag-creation rules per tool. Kept framework-free so both the main viewer
/// and the preview window share the exact same behaviour.</summary>
public static class ToolInfo
{
    /// <summary>True for the form-field tools (they all show as the same document icon).</summary>
    public static bool IsFieldTool(ToolMode t) => t >= ToolMode.FieldText;

    /// <summary>True for tools that start an object with a drag — and can be snapped/constrained
    /// while dragging, which is why the scene generalises over all of them.</summary>
    public static bool IsDragCreate(ToolMode t) =>
        t is ToolMode.Rectangle or ToolMode.Ellipse or ToolMode.Line or ToolMode.Arrow
           or ToolMode.Whiteout || IsFieldTool(t);

    /// <summary>
    /// The markup tools act on existing text, so they are not drag-create tools even though the
    /// user drags to apply them.
    /// </summary>
    public static bool IsMarkup(ToolMode t) => t is ToolMode.Highlight or ToolMode.Underline or ToolMode.StrikeOut;

    /// <summary>
    /// This is the hint line for each tool. A tool without a case gets an empty string. The field
    /// tools are listed last, matching IsFieldTool, which treats every value from FieldText onward
    /// as a field tool.
    /// </summary>
    public static string Hint(ToolMode t) => t switch
    {
        ToolMode.Select => "Auswählen · Objekte anklicken, ziehen, Ecken zum Skalieren",
        ToolMode.Hand => "Hand · Ziehen zum Verschieben der Ansicht",
        ToolMode.TextSelect => "Text auswählen · Ziehen markiert Text, Strg+C kopiert",
        ToolMode.AddText => "Text · Klicken oder Rahmen ziehen und tippen",
        ToolMode.ReplaceText => "Text überschreiben · auf vorhandenen Text klicken",
        ToolMode.PlaceImage => "Klicken oder Rahmen ziehen, um das Bild zu platzieren",
        ToolMode.Ink => "Freihand · mit gedrückter Maustaste zeichnen",
        ToolMode.Rectangle => "Rechteck · Rahmen ziehen (Umschalt = Quadrat)",
        ToolMode.Ellipse => "Ellipse · Rahmen ziehen (Umschalt = Kreis)",
        ToolMode.Line => "Linie · ziehen (Umschalt = 45°-Schritte)",
        ToolMode.Arrow => "Pfeil · ziehen (Umschalt = 45°-Schritte)",
        ToolMode.Highlight => "Hervorheben · über Text ziehen",
        ToolMode.Underline => "Unterstreichen · über Text ziehen",
        ToolMode.StrikeOut => "Durchstreichen · über Text ziehen",
        ToolMode.Whiteout => "Abdecken · Bereich ziehen (weiß überdecken)",
        ToolMode.Note => "Kommentar · Klicken, um eine Notiz zu setzen",
        ToolMode.Stamp => "Stempel · Klicken, um den Stempel zu setzen",
        ToolMode.FieldText => "Textfeld · Rahmen ziehen oder klicken",
        ToolMode.FieldMultiline => "Mehrzeiliges Textfeld · Rahmen ziehen",
        ToolMode.FieldCheckBox => "Kontrollkästchen · klicken",
        ToolMode.FieldRadio => "Optionsfeld · klicken (bei ausgewählter Gruppe: weitere Option)",
        ToolMode.FieldCombo => "Auswahlliste · Rahmen ziehen",
        ToolMode.FieldList => "Listenfeld · Rahmen ziehen",
        ToolMode.FieldDate => "Datumsfeld · Rahmen ziehen",
        ToolMode.FieldSignature => "Signaturfeld · Rahmen ziehen",
        _ => ""
    };
}
