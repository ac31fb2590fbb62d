/*
 * Writes a session's form-field edits back into a PDFsharp document's AcroForm. Apply works in
 * three phases: it first removes deleted fields and detached widgets, then rewrites existing
 * fields whose value, properties or geometry changed, and last creates new fields. If any phase
 * wrote something, it also adds default font resources to the AcroForm. The caller shares the
 * _widgetDicts map from (page entry, annotation index) to widget dictionary, and removals delete
 * entries from it. Appearance streams are rebuilt by reading each widget's /Rect, /MK, /DA and /BS
 * into a FieldLook and passing it to the FieldAppearance builders.
 */
using SymeVel.Core.Model;
using SymeVel.Core.Session;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using System.Globalization;
using System.Text.RegularExpressions;

namespace SymeVel.Core.Writing;
/// <summary>
/// Writes the session's form fields back into the document's AcroForm:
/// values, tooltips, properties, geometry, removals and brand-new fields —
/// with freshly-built appearance streams so the form fills and saves correctly
/// in every viewer.
/// </summary>
internal sealed class FieldWriter
{
    private readonly PdfDocument _doc;
    /// <summary>
    /// A delegate rather than a stored dictionary, so the AcroForm dictionary is looked up each
    /// time a method needs it.
    /// </summary>
    private readonly Func<PdfDictionary> _acroForm;
    /// <summary>
    /// Shared with the caller and changed here: RemoveWidget deletes its entry, so the live-widget
    /// selection in Apply skips widgets that were removed earlier in the same call.
    /// </summary>
    private readonly Dictionary<(PageEntry, int), PdfDictionary> _widgetDicts;
    /// <summary>
    /// Returns null for a session page that no longer has a PdfPage; both removal and creation
    /// check for that.
    /// </summary>
    private readonly Func<PageEntry, PdfPage?> _pageOf;
    /// <summary>
    /// Set by any removal, field update or field creation, and tested once at the end of Apply to
    /// decide whether /DR and /DA defaults are needed.
    /// </summary>
    private bool _touched;

    public FieldWriter(
        PdfDocument doc,
        Func<PdfDictionary> acroForm,
        Dictionary<(PageEntry, int), PdfDictionary> widgetDicts,
        Func<PageEntry, PdfPage?> pageOf)
    {
        _doc = doc;
        _acroForm = acroForm;
        _widgetDicts = widgetDicts;
        _pageOf = pageOf;
    }

    /// <param name="keepEntries">Only widgets on these pages are written; widget
    /// dictionaries belonging to pages that were deleted are simply on a page
    /// PDFsharp no longer has and get dropped along with it.</param>
    public void Apply(PdfSession s, HashSet<PageEntry> keepEntries)
    {
        // ---- Removals first ---------------------------------------------------
        foreach (FormField deleted in s.Form.DeletedFields)
        {
            // Removals run first, so the update pass below never writes into a dictionary that is
            // about to be removed from /Annots and the field tree.
            foreach (FormWidget widget in deleted.OriginalWidgets)
                RemoveWidget(widget);
        }

        // New fields are skipped here because they have no source dictionaries; CreateField builds
        // them in the later loop.
        foreach (FormField field in s.Form.Fields.Where(f => !f.IsNew))
        {
            // Any original widget no longer attached to this field (deleted
            // individually from the widget tree) disappears too.
            foreach (FormWidget gone in field.OriginalWidgets.Except(field.Widgets).ToList())
                RemoveWidget(gone);

            // A widget is live only if it came from the source, its page is kept and its
            // dictionary is known; a field with widgets on pages 1 and 3, where page 3 was
            // deleted, yields one pair.
            List<(FormWidget Widget, PdfDictionary Dict)> live = field.Widgets
                .Where(w => !w.IsNew && keepEntries.Contains(w.Page) && _widgetDicts.ContainsKey((w.Page, w.AnnotIndex)))
                .Select(w => (w, _widgetDicts[(w.Page, w.AnnotIndex)]))
                .ToList();
            if (live.Count == 0)
                continue;         // nothing to write

            // One moved or resized widget is enough to force a value and appearance rewrite for
            // the whole field.
            bool geometry = live.Any(l => l.Widget.GeometryChanged);
            if (!field.ValueChanged && !field.PropertiesChanged && !geometry)
                continue;         // untouched field: leave its original appearance/value bytes alone
            _touched = true;

            // The field dictionary comes from the first live widget, since all widgets of a field
            // reach the same /T-holding dictionary through /Parent or by being merged.
            PdfDictionary fieldDict = FieldDictOf(live[0].Dict);
            // Properties are written before the value, so the appearance rebuild in WriteValue
            // reads the new /DA, /MK and /Opt.
            if (field.PropertiesChanged)
                ApplyProperties(field, fieldDict, live.Select(l => l.Dict));
            // The session bounds are converted to PDF user space by the page geometry, and /Rect
            // is set before WriteValue so LookFor sizes the new appearance from it.
            foreach ((FormWidget widget, PdfDictionary dict) in live.Where(l => l.Widget.GeometryChanged))
                dict.Elements["/Rect"] = PdfLowLevel.RectArray(_doc, widget.Page.Geometry.ToUserSpace(widget.Bounds));
            // Runs even when only geometry changed, because each appearance stream is drawn at the
            // widget's /Rect size and must be rebuilt.
            WriteValue(field, fieldDict, live);
        }

        // ---- New fields ---------------------------------------------------------
        foreach (FormField field in s.Form.Fields.Where(f => f.IsNew))
        {
            // For new fields, placement depends on the page showing widgets and still having a
            // PdfPage; keepEntries is not consulted here.
            List<FormWidget> placed = field.Widgets.Where(w => w.Page.ShowWidgets && _pageOf(w.Page) != null).ToList();
            if (placed.Count == 0)
                continue;
            _touched = true;
            CreateField(field, placed);
        }

        // A document the writer did not change keeps its /DR and /DA exactly as they were.
        if (_touched)
            EnsureDefaultResources(_doc, _acroForm());
    }

    /// <summary>The dictionary holding /T, /V, /Ff, /Opt for a widget that may
    /// itself be a merged field/widget (the usual AcroForm layout).</summary>
    internal static PdfDictionary FieldDictOf(PdfDictionary widget)
    {
        // A widget with its own /T is a merged field/widget; otherwise its /Parent holds the field
        // keys, and with no parent the widget itself is used.
        if (widget.Elements.ContainsKey("/T"))
            return widget;
        return PdfLowLevel.GetDict(widget, "/Parent") ?? widget;
    }

    // --------------------------------------------------------------------- removal

    private void RemoveWidget(FormWidget w)
    {
        // New widgets never had a source dictionary, and a missing key means the widget was
        // already removed; neither case sets _touched.
        if (w.IsNew || !_widgetDicts.TryGetValue((w.Page, w.AnnotIndex), out PdfDictionary? dict))
            return;
        _touched = true;
        // If the page was deleted, its annotations go with it, but the widget must still be
        // removed from the field tree below.
        PdfPage? page = _pageOf(w.Page);
        if (page != null)
            RemoveFromAnnots(_doc, page, dict);
        RemoveFromFieldTree(_doc, _acroForm(), dict);
        // Dropping the key keeps the live-widget selection in Apply from ever finding this
        // dictionary again.
        _widgetDicts.Remove((w.Page, w.AnnotIndex));
    }

    /// <summary>
    /// Builds a new /Annots array holding every item except those whose dictionary is the same
    /// object as annot, then writes it back onto the page.
    /// </summary>
    internal static void RemoveFromAnnots(PdfDocument doc, PdfPage page, PdfDictionary annot)
    {
        PdfArray? annots = PdfLowLevel.GetArray(page, "/Annots");
        if (annots == null)
            return;
        var kept = new PdfArray(doc);
        foreach (PdfItem item in annots.Elements)
        {
            if (!ReferenceEquals(PdfLowLevel.Dict(item), annot))
                kept.Elements.Add(item);
        }
        page.Elements["/Annots"] = kept;
    }

    /// <summary>
    /// Walks up the field tree: a node without /Parent is removed from /Fields; otherwise it is
    /// removed from its parent's /Kids. A parent left with no kids is removed the same way, so
    /// deleting the only widget W of parent P also removes P from /Fields.
    /// </summary>
    internal static void RemoveFromFieldTree(PdfDocument doc, PdfDictionary acroForm, PdfDictionary node)
    {
        PdfDictionary? parent = PdfLowLevel.GetDict(node, "/Parent");
        if (parent == null)
        {
            PdfArray? top = PdfLowLevel.GetArray(acroForm, "/Fields");
            if (top != null)
                RemoveRef(top, node);
            return;
        }
        PdfArray? kids = PdfLowLevel.GetArray(parent, "/Kids");
        if (kids != null)
        {
            RemoveRef(kids, node);
            if (kids.Elements.Count == 0)
                RemoveFromFieldTree(doc, acroForm, parent);
        }
    }

    /// <summary>
    /// Goes backwards so RemoveAt never shifts an index still to be checked, and every duplicate
    /// reference to the target is removed.
    /// </summary>
    private static void RemoveRef(PdfArray arr, PdfDictionary target)
    {
        for (int i = arr.Elements.Count - 1; i >= 0; i--)
        {
            if (ReferenceEquals(PdfLowLevel.Dict(arr.Elements[i]), target))
                arr.Elements.RemoveAt(i);
        }
    }

    // ----------------------------------------------------------------- defaults

    /// <summary>Guarantees /AcroForm has a default resource dictionary with the
    /// standard Base-14 fonts under /Helv (and /ZaDb) — what every generated
    /// appearance stream and every appearance-less viewer looks those names up
    /// in.</summary>
    internal static void EnsureDefaultResources(PdfDocument doc, PdfDictionary af)
    {
        // A missing /DR is created, so the font lookups below always have a home.
        PdfDictionary? dr = PdfLowLevel.GetDict(af, "/DR");
        if (dr == null)
        {
            dr = new PdfDictionary(doc);
            af.Elements["/DR"] = dr;
        }
        PdfDictionary? fonts = PdfLowLevel.GetDict(dr, "/Font");
        // Std adds a font only when its key is missing, so an existing /Helv or /ZaDb entry is
        // left as it is; each added font is a new indirect Type1 dictionary stored by reference.
        // fonts is non-null by the time Std is called, because the null check below runs first.
        void Std(string key, string baseFont, bool winAnsi)
        {
            if (fonts!.Elements.ContainsKey(key))
                return;
            var f = PdfLowLevel.NewDict(doc, true);
            f.Elements["/Type"] = new PdfName("/Font");
            f.Elements["/Subtype"] = new PdfName("/Type1");
            f.Elements["/BaseFont"] = new PdfName(baseFont);
            // Only Helvetica gets /WinAnsiEncoding; the ZapfDingbats entry has no /Encoding key.
            if (winAnsi)
                f.Elements["/Encoding"] = new PdfName("/WinAnsiEncoding");
            fonts.Elements[key] = f.Reference;
        }
        if (fonts == null)
        {
            fonts = new PdfDictionary(doc);
            dr.Elements["/Font"] = fonts;
        }
        Std("/Helv", "/Helvetica", true);
        Std("/ZaDb", "/ZapfDingbats", false);
        // A document-wide /DA is added only when missing; font size 0 in a PDF /DA means auto
        // size.
        if (!af.Elements.ContainsKey("/DA"))
            af.Elements["/DA"] = PdfLowLevel.Str("/Helv 0 Tf 0 g");
    }

    // ---------------------------------------------------------------------- /DA

    private sealed record DaInfo(string FontRes, double Size, uint Color);

    /// <summary>
    /// Scans the whitespace-separated tokens for the Tf, g and rg operators and reads the operands
    /// just before each one, so a later operator overrides an earlier one. With no /DA the defaults
    /// are /Helv, size 0 and black. Example: "/F2 10 Tf 0.5 g" gives font /F2, size 10, and grey
    /// 0.5*255=127.5, cast to 127, so the colour is 0x7F7F7F.
    /// </summary>
    private static DaInfo ParseDa(string? da)
    {
        string font = "/Helv";
        double size = 0;
        uint color = 0;
        if (string.IsNullOrWhiteSpace(da))
            return new DaInfo(font, size, color);
        // Trim before splitting, so a leading space cannot produce an empty first token.
        string[] t = Regex.Split(da.Trim(), @"\s+");
        for (int i = 0; i < t.Length; i++)
        {
            switch (t[i])
            {
                case "Tf" when i >= 2:
                    font = t[i - 2];
                    // A failed TryParse sets size to 0, so an unreadable size reads as auto size.
                    double.TryParse(t[i - 1], NumberStyles.Float, CultureInfo.InvariantCulture, out size);
                    break;
                // Grey is copied into all three channels; when the operand is not numeric, the
                // case is not matched and the colour is unchanged.
                case "g" when i >= 1 && double.TryParse(t[i - 1], NumberStyles.Float, CultureInfo.InvariantCulture, out double gv):
                    uint gb = (uint)Math.Clamp(gv * 255, 0, 255);
                    color = gb << 16 | gb << 8 | gb;
                    break;
                // Example: "1 0 0 rg" gives 255<<16 = 0xFF0000. Colour operators other than g and
                // rg leave the colour unchanged.
                case "rg" when i >= 3 && TryD(t[i - 3], out double rr) && TryD(t[i - 2], out double rg) && TryD(t[i - 1], out double rb):
                    color = (uint)Math.Clamp(rr * 255, 0, 255) << 16 | (uint)Math.Clamp(rg * 255, 0, 255) << 8 | (uint)Math.Clamp(rb * 255, 0, 255);
                    break;
            }
        }
        return new DaInfo(font, size, color);
    }

    /// <summary>
    /// Uses the invariant culture, so "0.5" parses the same on every system locale.
    /// </summary>
    private static bool TryD(string s, out double v) =>
        double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);

    /// <summary>
    /// A missing leading slash is added, so both "F2" and "/F2" produce "/F2 &lt;size&gt; Tf"
    /// followed by the colour operator.
    /// </summary>
    private static string BuildDa(string fontRes, double size, uint color) =>
        $"{(fontRes.StartsWith('/') ? fontRes : "/" + fontRes)} {PdfLowLevel.F(size)} Tf {PdfLowLevel.ColorOp(color, false)}";

    /// <summary>Resolves a /DA font resource (e.g. "/F2") through /DR /Font to a
    /// family name we can rasterize, with bold/italic read off the base font —
    /// /DR resource names carry no styling on their own.</summary>
    private (string Family, bool Bold, bool Italic) FontFromResource(string fontRes)
    {
        // An empty dictionary stands in for a missing /DR, so the /Font lookup runs without a
        // separate null branch.
        PdfDictionary? fonts = PdfLowLevel.GetDict(PdfLowLevel.GetDict(_acroForm(), "/DR") ?? new PdfDictionary(), "/Font");
        // If the resource is not found in /DR /Font, its own name is used as the base font, so
        // standard names such as /Helv are still mapped.
        string baseFont = fontRes;
        if (fonts != null && PdfLowLevel.GetDict(fonts, fontRes) is PdfDictionary f)
            baseFont = PdfLowLevel.GetName(f, "/BaseFont") ?? fontRes;
        string raw = baseFont.TrimStart('/');
        int plus = raw.IndexOf('+');
        if (plus == 6)                     // subset tag, e.g. ABCDEE+
            raw = raw[(plus + 1)..];
        // Bold comes from "Bold" in the name or from the short Base-14 names HeBo, TiBo and CoBo.
        bool bold = raw.Contains("Bold", StringComparison.OrdinalIgnoreCase)
                    || raw is "HeBo" or "TiBo" or "CoBo";
        bool italic = raw.Contains("Italic", StringComparison.OrdinalIgnoreCase)
                      || raw.Contains("Oblique", StringComparison.OrdinalIgnoreCase);
        string family;
        // && binds tighter than ||, so the length limit applies only to the bare "He" prefix. For
        // example, "Helvetica-Bold" maps to Arial with bold set, and "Courier" maps to Courier
        // New.
        if (raw.StartsWith("Helv", StringComparison.OrdinalIgnoreCase)
            || raw.StartsWith("He", StringComparison.Ordinal) && raw.Length <= 4 || raw.StartsWith("Arial", StringComparison.OrdinalIgnoreCase))
            family = "Arial";
        else if (raw.StartsWith("Ti", StringComparison.Ordinal) || raw.Contains("Times", StringComparison.OrdinalIgnoreCase))
            family = "Times New Roman";
        else if ((raw.StartsWith("Co", StringComparison.Ordinal) && raw.Length <= 4) || raw.Contains("Courier", StringComparison.OrdinalIgnoreCase))
            family = "Courier New";
        else
        {
            // Other names lose their style suffix, then a trailing MT or PS, then get spaces at
            // lower-to-upper case changes: "MyriadPro-Regular" becomes "MyriadPro", then "Myriad
            // Pro".
            family = Regex.Replace(raw, @"[-,](Bold|Italic|Oblique|BoldItalic|BoldOblique|Regular|Roman|MT|PSMT|BoldMT|ItalicMT|BoldItalicMT)+$", "", RegexOptions.IgnoreCase);
            family = Regex.Replace(family, @"(MT|PS)$", "");
            family = Regex.Replace(family, @"([a-z])([A-Z])", "$1 $2");
        }
        return (family, bold, italic);
    }

    // ------------------------------------------------------------- properties

    private void ApplyProperties(FormField f, PdfDictionary fieldDict, IEnumerable<PdfDictionary> widgets)
    {
        // /T changes only on a rename. For "Group.Name", only "Name" is written; a name ending in
        // '.' has an empty leaf, and /T is left unchanged.
        if (f.Name != f.OriginalName)
        {
            // Field names must not contain '.' — PDF reserves the dot for the
            // hierarchy, so only the leaf name is written.
            string leaf = f.Name.Split('.').Last();
            if (leaf.Length > 0)
                fieldDict.Elements["/T"] = PdfLowLevel.Str(leaf);
        }
        // /Ff is replaced with the model's flags, not merged with the existing value.
        fieldDict.Elements["/Ff"] = new PdfInteger(f.Flags);
        if (string.IsNullOrEmpty(f.Tooltip))
            fieldDict.Elements.Remove("/TU");
        else
            fieldDict.Elements["/TU"] = PdfLowLevel.Str(f.Tooltip);

        if (f.Kind == FormFieldKind.Text)
        {
            // A MaxLength of zero or less removes the limit rather than writing 0.
            if (f.MaxLength > 0)
                fieldDict.Elements["/MaxLen"] = new PdfInteger(f.MaxLength);
            else
                fieldDict.Elements.Remove("/MaxLen");
            WriteDateActions(fieldDict, f.DateFormat);
        }
        // /Q is written as the numeric value of the model's Align.
        if (f.Kind is FormFieldKind.Text or FormFieldKind.ComboBox or FormFieldKind.ListBox)
            fieldDict.Elements["/Q"] = new PdfInteger((int)f.Align);
        if (f.Kind is FormFieldKind.ComboBox or FormFieldKind.ListBox)
        {
            // The old /Opt is read before it is replaced, so labels keep their export strings.
            // With old [[(US) (United States)]], the option "United States" is written as the pair
            // again, and a new "Canada" becomes a plain string.
            var opt = new PdfArray(_doc);
            PdfArray? oldOpt = OptionsOf(fieldDict);
            foreach (string o in f.Options)
            {
                string exp = LabelToExport(oldOpt, o);
                opt.Elements.Add(exp == o ? PdfLowLevel.Str(o) : new PdfArray(_doc, PdfLowLevel.Str(exp), PdfLowLevel.Str(o)));
            }
            // /Opt is rebuilt from the model's options, keeping the export string of any
            // existing export/label pair.
            fieldDict.Elements["/Opt"] = opt;
        }

        // DA / MK are per-widget, so the new font and colours go out everywhere
        // and the next value rebuild picks them up.
        foreach (PdfDictionary w in widgets)
        {
            // Only size and colour change; the widget's existing font resource name is kept.
            string font = ParseDa(DaString(w)).FontRes;      // keeps the resource name
            PdfString da = PdfLowLevel.Str(BuildDa(font, f.FontSize, f.TextColor));
            // Merged single-widget fields hold /DA in the field dict and reach
            // the widget by inheritance; rewriting only the widget copy would
            // leave the inherited original shadowing our change on reload.
            fieldDict.Elements["/DA"] = da;
            // The widget's own copy is rewritten only when it already has one; otherwise it
            // inherits the field dictionary's value.
            if (!ReferenceEquals(w, fieldDict) && w.Elements.ContainsKey("/DA"))
                w.Elements["/DA"] = da;
            PdfDictionary? mk = PdfLowLevel.GetDict(w, "/MK");
            // /MK is created only when a colour must be stored; an existing /MK loses /BC or /BG
            // when the model colour is null.
            if (mk == null && (f.BorderColor != null || f.BackgroundColor != null))
            {
                mk = new PdfDictionary(_doc);
                w.Elements["/MK"] = mk;
            }
            if (mk != null)
            {
                if (f.BorderColor is uint bc) mk.Elements["/BC"] = PdfLowLevel.ColorArray(_doc, bc); else mk.Elements.Remove("/BC");
                if (f.BackgroundColor is uint bg) mk.Elements["/BG"] = PdfLowLevel.ColorArray(_doc, bg); else mk.Elements.Remove("/BG");
            }
        }
    }

    /// <summary>
    /// Checks the widget's own /DA, then one inherited through its parents, then the AcroForm's;
    /// null from all three makes ParseDa use its defaults.
    /// </summary>
    private string? DaString(PdfDictionary w) =>
        PdfLowLevel.GetText(w, "/DA")
        ?? (PdfLowLevel.Resolve(PdfLowLevel.Inherited(w, "/DA")) as PdfString)?.Value
        ?? PdfLowLevel.GetText(_acroForm(), "/DA");

    /// <summary>
    /// An empty format writes nothing and leaves any /AA untouched. Double quotes are removed from
    /// the converted format, so it cannot end the JavaScript string literal early.
    /// </summary>
    private void WriteDateActions(PdfDictionary fieldDict, string? netFormat)
    {
        if (string.IsNullOrEmpty(netFormat))
            return;
        string acrobatFormat = PdfSession.NetToAcrobatDate(netFormat).Replace("\"", "");
        // An existing /AA is reused, so trigger entries other than /F and /K are kept.
        var aa = PdfLowLevel.GetDict(fieldDict, "/AA") ?? new PdfDictionary(_doc);
        aa.Elements["/F"] = JsAction($"AFDate_FormatEx(\"{acrobatFormat}\");");
        aa.Elements["/K"] = JsAction($"AFDate_KeystrokeEx(\"{acrobatFormat}\");");
        fieldDict.Elements["/AA"] = aa;
    }

    /// <summary>
    /// Builds a direct JavaScript action dictionary for the /F (format) and /K (keystroke)
    /// triggers.
    /// </summary>
    private PdfDictionary JsAction(string js) =>
        new(_doc) { Elements = { ["/S"] = new PdfName("/JavaScript"), ["/JS"] = PdfLowLevel.Str(js) } };

    // -------------------------------------------------------------- values

    private void WriteValue(FormField f, PdfDictionary fieldDict, List<(FormWidget Widget, PdfDictionary Dict)> live)
    {
        switch (f.Kind)
        {
            case FormFieldKind.Text:
                // Every live widget gets a new appearance drawn with the same text as /V.
                fieldDict.Elements["/V"] = PdfLowLevel.Str(f.Value);
                foreach ((FormWidget _, PdfDictionary dict) in live)
                    dict.Elements["/AP"] = TextAp(f, dict, f.Value, null, null);
                break;
            case FormFieldKind.ComboBox:
                {
                    // ApplyProperties runs before this and rebuilds /Opt keeping existing
                    // export/label pairs, so LabelToExport still maps the label to its export
                    // string.
                    PdfArray? optCombo = OptionsOf(fieldDict);
                    // /V holds the export string, which can differ from the displayed label; /I is
                    // removed because a combo box has a single value.
                    fieldDict.Elements["/V"] = PdfLowLevel.Str(LabelToExport(optCombo, f.Value));
                    fieldDict.Elements.Remove("/I");
                    foreach ((FormWidget _, PdfDictionary dict) in live)
                        dict.Elements["/AP"] = TextAp(f, dict, f.Value, null, null);
                    break;
                }
            case FormFieldKind.ListBox:
                {
                    PdfArray? opt = OptionsOf(fieldDict);
                    IReadOnlyList<string> vals = f.SelectedValues;
                    // /I holds ascending indices into the model's options; selected values missing
                    // from Options are left out of /I but still written to /V. With options
                    // [A,B,C] and selection [C,A], /V becomes [(C) (A)] and /I becomes [0 2].
                    var selIdx = vals.Select(v => f.Options.IndexOf(v)).Where(i => i >= 0).OrderBy(i => i).ToList();
                    // No selection removes /V, one selection writes a string, and several write an
                    // array, each mapped to its export string.
                    if (vals.Count == 0)
                        fieldDict.Elements.Remove("/V");
                    else if (vals.Count == 1)
                        fieldDict.Elements["/V"] = PdfLowLevel.Str(LabelToExport(opt, vals[0]));
                    else
                    {
                        var arr = new PdfArray(_doc);
                        foreach (string v in vals)
                            arr.Elements.Add(PdfLowLevel.Str(LabelToExport(opt, v)));
                        fieldDict.Elements["/V"] = arr;
                    }
                    if (selIdx.Count > 0)
                    {
                        var arr = new PdfArray(_doc);
                        foreach (int i in selIdx)
                            arr.Elements.Add(new PdfInteger(i));
                        fieldDict.Elements["/I"] = arr;
                    }
                    else
                        fieldDict.Elements.Remove("/I");
                    // List boxes draw their items rather than a text value, so the text is empty
                    // and the selected indices are highlighted.
                    foreach ((FormWidget _, PdfDictionary dict) in live)
                        dict.Elements["/AP"] = TextAp(f, dict, "", f.Options, selIdx.ToHashSet());
                    break;
                }
            case FormFieldKind.CheckBox:
            case FormFieldKind.RadioButton:
                {
                    // vOn records the first widget that is on; it becomes /V, or /Off when no
                    // widget is on.
                    string? vOn = null;
                    foreach ((FormWidget w, PdfDictionary dict) in live)
                    {
                        // An existing on-state name in /AP /N is reused, so the original
                        // appearance and its state name are kept; only without one is a name built
                        // from the export value.
                        string on = OnStateName(dict) ?? ("/" + SafeName(w.ExportValue));
                        if (OnStateName(dict) == null)
                            dict.Elements["/AP"] = CheckAp(f, dict, on, f.Kind == FormFieldKind.RadioButton);
                        bool on2 = f.IsWidgetOn(w);
                        // Each widget's /AS selects its own on or /Off appearance. For radio
                        // widgets with exports "A" and "B" and the second one on, /AS becomes /Off
                        // and /B, and /V becomes /B.
                        dict.Elements["/AS"] = new PdfName(on2 ? on : "/Off");
                        if (on2 && vOn == null)
                            vOn = on;
                    }
                    fieldDict.Elements["/V"] = new PdfName(vOn ?? "/Off");
                    break;
                }
        }
    }

    /// <summary>The field's own /Opt, or the one it inherits.</summary>
    private static PdfArray? OptionsOf(PdfDictionary fieldDict) =>
        PdfLowLevel.GetArray(fieldDict, "/Opt") ?? PdfLowLevel.Array(PdfLowLevel.Inherited(fieldDict, "/Opt"));

    /// <summary>Combo/list box values are stored as their *export* string, which
    /// usually equals the displayed label but not always.</summary>
    private static string LabelToExport(PdfArray? opt, string label)
    {
        // With no /Opt, the label is the export string.
        if (opt == null)
            return label;
        foreach (PdfItem item in opt.Elements)
        {
            // Only [export, label] pairs whose label matches map to a different string; plain
            // string entries and unmatched labels return the label unchanged.
            if (PdfLowLevel.Resolve(item) is PdfArray pair && pair.Elements.Count >= 2
                && PdfLowLevel.Resolve(pair.Elements[0]) is PdfString exp
                && PdfLowLevel.Resolve(pair.Elements[1]) is PdfString disp
                && disp.Value == label)
                return exp.Value;
        }
        return label;
    }

    /// <summary>
    /// Returns the first /AP /N state key other than /Off, or null when the widget has no /AP or /N
    /// dictionary.
    /// </summary>
    private static string? OnStateName(PdfDictionary widget)
    {
        PdfDictionary? ap = PdfLowLevel.GetDict(widget, "/AP");
        PdfDictionary? n = PdfLowLevel.GetDict(ap ?? new PdfDictionary(), "/N");
        if (n == null)
            return null;
        return n.Elements.Keys.FirstOrDefault(k => k != "/Off");
    }

    /// <summary>
    /// A blank value becomes "Yes"; otherwise the value is trimmed and every character that is not
    /// an ASCII letter, digit, '-' or '_' becomes '_'. For example, "Option 1" becomes "Option_1".
    /// </summary>
    internal static string SafeName(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "Yes";
        return new string(value.Trim().Select(c => char.IsLetterOrDigit(c) && c < 128 || c is '-' or '_' ? c : '_').ToArray());
    }

    // --------------------------------------------------------- appearance setup

    private FieldLook LookFor(FormField f, PdfDictionary w)
    {
        // Falls back to a 100 by 20 box when the widget has no readable /Rect.
        PdfBox box = PdfLowLevel.ReadRect(w, "/Rect") ?? new PdfBox(0, 0, 100, 20);
        PdfDictionary? mk = PdfLowLevel.GetDict(w, "/MK");
        // Rotation comes from /MK /R and defaults to 0 when there is no /MK or no /R.
        int rot = (int)(PdfLowLevel.GetNumber(mk?.Elements["/R"]) ?? 0);
        DaInfo da = ParseDa(DaString(w));
        var (family, bold, italic) = FontFromResource(da.FontRes);
        double borderW = 1;
        PdfDictionary? bs = PdfLowLevel.GetDict(w, "/BS");
        // Border width comes from /BS /W and defaults to 1.
        if (bs != null && PdfLowLevel.GetNumber(bs.Elements["/W"]) is double bw)
            borderW = bw;
        // /MaxLen is looked up through the parents first, then taken from the model; comb cells
        // are drawn only when the comb flag is set and the length is positive.
        int maxLen = (int)(PdfLowLevel.GetNumber(PdfLowLevel.Inherited(w, "/MaxLen")) ?? f.MaxLength);
        return new FieldLook
        {
            Width = box.Width,
            Height = box.Height,
            Rotation = rot,
            FontFamily = family,
            Bold = bold,
            Italic = italic,
            FontSize = f.FontSize,
            Color = f.TextColor,
            Align = f.Align,
            Multiline = f.IsMultiline,
            CombCells = f.IsComb && maxLen > 0 ? maxLen : 0,
            Password = f.IsPassword,
            Border = PdfLowLevel.ReadColor(mk, "/BC"),
            BorderWidth = borderW,
            Background = PdfLowLevel.ReadColor(mk, "/BG"),
        };
    }

    /// <summary>
    /// The form XObject is built from the widget's current dictionary plus the given text and list
    /// state. The returned /AP holds only /N, so it replaces any other appearance entries the
    /// widget had.
    /// </summary>
    private PdfDictionary TextAp(FormField f, PdfDictionary w, string text, IReadOnlyList<string>? list, ISet<int>? selected)
    {
        FieldLook look = LookFor(f, w);
        look.Text = text;
        look.ListItems = list;
        look.Selected = selected;
        var xf = FieldAppearance.BuildText(_doc, look);
        return new PdfDictionary(_doc) { Elements = { ["/N"] = xf.Reference } };
    }

    /// <summary>
    /// Builds one on and one /Off stream from the same look; the on stream is keyed by onName, so
    /// /AS can switch between them.
    /// </summary>
    private PdfDictionary CheckAp(FormField f, PdfDictionary w, string onName, bool radio)
    {
        FieldLook look = LookFor(f, w);
        var states = new PdfDictionary(_doc);
        states.Elements[onName] = FieldAppearance.BuildCheck(_doc, look, true, radio).Reference;
        states.Elements["/Off"] = FieldAppearance.BuildCheck(_doc, look, false, radio).Reference;
        return new PdfDictionary(_doc) { Elements = { ["/N"] = states } };
    }

    // ---------------------------------------------------------------- new fields

    private void CreateField(FormField f, List<FormWidget> widgets)
    {
        // New fields are added to the AcroForm's top-level /Fields array, which the code requires
        // to exist.
        PdfArray fields = PdfLowLevel.GetArray(_acroForm(), "/Fields")!;
        bool radio = f.Kind == FormFieldKind.RadioButton;
        // A text field with two widgets becomes one parent with two kid widgets; a single-widget
        // checkbox is written as one merged field/widget dictionary.
        bool hasKids = widgets.Count > 1 || radio;          // radios always ship as parent + kids

        var fieldDict = PdfLowLevel.NewDict(_doc, indirect: true);
        string ft = f.Kind switch
        {
            FormFieldKind.PushButton or FormFieldKind.CheckBox or FormFieldKind.RadioButton => "/Btn",
            FormFieldKind.ComboBox or FormFieldKind.ListBox => "/Ch",
            FormFieldKind.Signature => "/Sig",
            _ => "/Tx",
        };
        // The model's flags are combined with the flags each kind needs, so a radio button always
        // carries NoToggleToOff and Radio.
        int ff = f.Flags;
        if (f.Kind == FormFieldKind.RadioButton)
            ff |= FormFlags.NoToggleToOff | FormFlags.Radio;
        if (f.Kind == FormFieldKind.ComboBox)
            ff |= FormFlags.Combo;
        if (f.Kind == FormFieldKind.PushButton)
            ff |= FormFlags.PushButton;
        fieldDict.Elements["/FT"] = new PdfName(ft);
        // Dots become underscores here, so "a.b" is written as "a_b", while renames in
        // ApplyProperties keep only the leaf.
        fieldDict.Elements["/T"] = PdfLowLevel.Str(f.Name.Replace('.', '_'));
        if (ff != 0)
            fieldDict.Elements["/Ff"] = new PdfInteger(ff);
        if (!string.IsNullOrEmpty(f.Tooltip))
            fieldDict.Elements["/TU"] = PdfLowLevel.Str(f.Tooltip);
        if (f.Kind != FormFieldKind.Signature)
        {
            // New fields always use /Helv. _touched is already set, so EnsureDefaultResources adds
            // /Helv to /DR after creation.
            fieldDict.Elements["/DA"] = PdfLowLevel.Str(BuildDa("/Helv", f.FontSize, f.TextColor));
            fieldDict.Elements["/Q"] = new PdfInteger((int)f.Align);
        }
        if (f.Kind == FormFieldKind.Text)
        {
            if (f.MaxLength > 0)
                fieldDict.Elements["/MaxLen"] = new PdfInteger(f.MaxLength);
            fieldDict.Elements["/V"] = PdfLowLevel.Str(f.Value);
            WriteDateActions(fieldDict, f.DateFormat);
        }
        if (f.Kind is FormFieldKind.ComboBox or FormFieldKind.ListBox)
        {
            // Options are written as plain strings, so each export string equals its label.
            var opt = new PdfArray(_doc);
            foreach (string o in f.Options)
                opt.Elements.Add(PdfLowLevel.Str(o));
            fieldDict.Elements["/Opt"] = opt;
            // An empty Value writes no /V; a list box with several selections gets an array, and
            // anything else gets the first selection or Value.
            if (!string.IsNullOrEmpty(f.Value))
            {
                if (f.Kind == FormFieldKind.ListBox && f.SelectedValues.Count > 1)
                {
                    var arr = new PdfArray(_doc);
                    foreach (string v in f.SelectedValues)
                        arr.Elements.Add(PdfLowLevel.Str(v));
                    fieldDict.Elements["/V"] = arr;
                }
                else
                    fieldDict.Elements["/V"] = PdfLowLevel.Str(f.SelectedValues.FirstOrDefault() ?? f.Value);
            }
        }

        string? onState = null;
        var kids = new PdfArray(_doc);

        foreach (FormWidget w in widgets)
        {
            PdfPage page = _pageOf(w.Page)!;
            // Without kids, the widget keys are written into the field dictionary itself, giving a
            // merged field/widget.
            var dict = hasKids ? PdfLowLevel.NewDict(_doc, indirect: true) : fieldDict;
            dict.Elements["/Type"] = new PdfName("/Annot");
            dict.Elements["/Subtype"] = new PdfName("/Widget");
            dict.Elements["/Rect"] = PdfLowLevel.RectArray(_doc, w.Page.Geometry.ToUserSpace(w.Bounds));
            dict.Elements["/P"] = page.Reference;
            // Annotation flag 4 is the PDF Print flag.
            dict.Elements["/F"] = new PdfInteger(4);

            var mk = new PdfDictionary(_doc);
            if (f.BorderColor != null) mk.Elements["/BC"] = PdfLowLevel.ColorArray(_doc, f.BorderColor.Value);
            if (f.BackgroundColor != null) mk.Elements["/BG"] = PdfLowLevel.ColorArray(_doc, f.BackgroundColor.Value);
            if (w.Rotation != 0) mk.Elements["/R"] = new PdfInteger(w.Rotation);
            if (f.Kind == FormFieldKind.CheckBox) mk.Elements["/CA"] = new PdfString("4");   // ZapfDingbats check mark as caption
            if (radio) mk.Elements["/CA"] = new PdfString("l");                              // ZapfDingbats dot
            dict.Elements["/MK"] = mk;
            // A border gets a solid 1-point /BS only when a border colour is set.
            if (f.BorderColor != null)
            {
                var bs = new PdfDictionary(_doc);
                bs.Elements["/W"] = new PdfInteger(1);
                bs.Elements["/S"] = new PdfName("/S");
                dict.Elements["/BS"] = bs;
            }

            if (hasKids)
            {
                dict.Elements["/Parent"] = fieldDict.Reference;
                kids.Elements.Add(dict.Reference);
            }

            // The look is built from the session bounds and the model rather than read back from
            // the dictionary; the Arial family matches the /Helv resource in /DA.
            var look = new FieldLook
            {
                Width = w.Bounds.Width,
                Height = w.Bounds.Height,
                Rotation = w.Rotation,
                FontFamily = "Arial",
                FontSize = f.FontSize,
                Color = f.TextColor,
                Align = f.Align,
                Multiline = f.IsMultiline,
                CombCells = f.IsComb && f.MaxLength > 0 ? f.MaxLength : 0,
                Password = f.IsPassword,
                Border = f.BorderColor,
                Background = f.BackgroundColor,
            };

            var ap = new PdfDictionary(_doc);
            switch (f.Kind)
            {
                case FormFieldKind.CheckBox or FormFieldKind.RadioButton:
                    // Each widget's on state comes from its own export value, so radio widgets
                    // with different exports get different state names.
                    string name = "/" + SafeName(w.ExportValue);
                    var states = new PdfDictionary(_doc);
                    states.Elements[name] = FieldAppearance.BuildCheck(_doc, look, true, radio).Reference;
                    states.Elements["/Off"] = FieldAppearance.BuildCheck(_doc, look, false, radio).Reference;
                    ap.Elements["/N"] = states;
                    // onState records the first widget that is on and sets /V after the loop.
                    bool on = f.IsWidgetOn(w);
                    dict.Elements["/AS"] = new PdfName(on ? name : "/Off");
                    if (on && onState == null)
                        onState = name;
                    break;
                case FormFieldKind.Signature:
                    ap.Elements["/N"] = FieldAppearance.BuildSignatureField(_doc, look).Reference;
                    break;
                case FormFieldKind.ListBox:
                    look.ListItems = f.Options;
                    look.Selected = f.SelectedValues.Select(v => f.Options.IndexOf(v)).Where(i => i >= 0).ToHashSet();
                    ap.Elements["/N"] = FieldAppearance.BuildText(_doc, look).Reference;
                    break;
                default:
                    look.Text = f.Value;
                    ap.Elements["/N"] = FieldAppearance.BuildText(_doc, look).Reference;
                    break;
            }
            dict.Elements["/AP"] = ap;

            // A widget annotation lives in its page's /Annots — without this
            // the dictionary stays orphaned and nothing renders.
            PdfArray? annots = PdfLowLevel.GetArray(page, "/Annots");
            // Existing annotations are copied into a new array with the new widget added at the
            // end, and the page's /Annots is replaced with it.
            var list = new PdfArray(_doc);
            if (annots != null)
                foreach (PdfItem item in annots.Elements)
                    list.Elements.Add(item);
            list.Elements.Add(dict.Reference);
            page.Elements["/Annots"] = list;
        }

        if (hasKids)
            fieldDict.Elements["/Kids"] = kids;
        // Buttons get /V from the first on state, or /Off when no widget is on.
        if (f.Kind is FormFieldKind.CheckBox or FormFieldKind.RadioButton)
            fieldDict.Elements["/V"] = new PdfName(onState ?? "/Off");

        // The new field is added to /Fields as a top-level field; its kids are reached only
        // through /Kids.
        fields.Elements.Add(fieldDict.Reference);
    }
}
