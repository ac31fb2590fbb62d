/*
 * Keeps one editable PDF in memory: the loaded source documents, the current page order with
 * per-page extra rotation, the form fields read from those sources, and the mark-up objects placed
 * on pages. Factory methods build the session from bytes, read pages, fields and metadata, and
 * then build a page-to-position index. Each edit goes through History as an undoable action whose
 * do and undo delegates raise PageChanged, PagesChanged or FormChanged, so views refresh the same
 * way on undo and redo. Dirty state compares History.Version with the version recorded at the last
 * save. Saving hands the session to SessionWriter and writes the bytes through a temporary file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using SymeVel.Core.Model;
using SymeVel.Core.Pdfium;
using SymeVel.Core.Writing;

namespace SymeVel.Core.Session;

/// <summary>
/// An open PDF being edited: source document(s), page arrangement, form-field model and
/// the undo history.
/// </summary>
public sealed class PdfSession : IDisposable
{
    /// <summary>
    /// History.Version recorded by MarkSaved; IsDirty compares the live version against it.
    /// </summary>
    private int _savedVersion;
    /// <summary>
    /// Marks the session dirty even when the history version matches the saved one; set by
    /// MarkDirty, cleared by MarkSaved.
    /// </summary>
    private bool _forceDirty;
    private readonly List<SourceDocument> _sources = new();
    /// <summary>
    /// Maps each page in Pages to its position so IndexOf and Contains avoid a linear scan; it is
    /// only valid after RebuildIndex, which OnPagesChanged calls after every page-list change.
    /// </summary>
    private readonly Dictionary<PageEntry, int> _pageIndex = new();

    /// <summary>
    /// Current page order, mutated only through ChangePages so every reorder, insert or delete is
    /// undoable; code that changes it directly must also call RebuildIndex.
    /// </summary>
    public List<PageEntry> Pages { get; } = new();
    public FormModel Form { get; } = new();
    public UndoManager History { get; } = new();
    public DocumentProperties Properties { get; private set; } = new();

    /// <summary>Format-specific load hints shown to the user (e.g. unsupported XFA forms, digital signatures).</summary>
    public List<string> Warnings { get; } = new();

    /// <summary>
    /// Extracted text keyed by source document id and page index within that source, so entries
    /// that point at the same source page share one cache entry; guarded by locking the dictionary
    /// itself.
    /// </summary>
    private readonly Dictionary<(Guid Id, int Index), PageText> _textCache = new();

    public event EventHandler<PageChangedEventArgs>? PageChanged;
    public event EventHandler? PagesChanged;
    public event EventHandler<FormField?>? FormChanged;
    public event EventHandler? DirtyChanged;

    /// <summary>
    /// Forwarding History.StateChanged makes every execute, undo and redo also raise DirtyChanged,
    /// since each of them can change IsDirty.
    /// </summary>
    private PdfSession(string displayName)
    {
        DisplayName = displayName;
        History.StateChanged += (_, _) => DirtyChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>All loaded sources. <see cref="Primary"/> is the first one.</summary>
    public IReadOnlyList<SourceDocument> Sources => _sources;
    /// <summary>
    /// Requires at least one source; every factory adds one before returning, but it throws after
    /// Dispose has cleared the list.
    /// </summary>
    public SourceDocument Primary => _sources[0];

    /// <summary>File location of the primary document (null for unsaved/imported documents).</summary>
    public string? FilePath { get; private set; }
    public string DisplayName { get; private set; }
    public SecurityOptions? Security { get; set; }
    /// <summary>
    /// Example: saved at version 4, two edits make it 6 (dirty), two undos bring it back to 4
    /// (clean again), unless MarkDirty was called since the save.
    /// </summary>
    public bool IsDirty => History.Version != _savedVersion || _forceDirty;

    #region Loading

    /// <summary>
    /// FilePath is set only after loading succeeds, so a failed open leaves no session behind.
    /// </summary>
    public static PdfSession Open(string path, string? password = null)
    {
        var session = FromBytes(File.ReadAllBytes(path), Path.GetFileName(path), password);
        session.FilePath = path;
        return session;
    }

    public static PdfSession FromBytes(byte[] bytes, string displayName, string? password = null)
    {
        // If the SourceDocument constructor throws (bad bytes or wrong password), no session
        // exists yet and nothing needs disposing.
        var src = new SourceDocument(bytes, password, displayName);
        var session = new PdfSession(displayName);
        try
        {
            // The source is added before anything else can fail, so the catch block's Dispose also
            // releases it.
            session._sources.Add(src);
            session.Pages.AddRange(session.CreateEntries(src, Enumerable.Range(0, src.PageCount)));
            session.LoadFields(src, session.Pages);
            session.LoadProperties(src);
            if (src.Renderer.HasXfaForm)
                session.Warnings.Add("Das Dokument enthält ein XFA-Formular (Adobe LiveCycle). Dessen dynamische Felder werden nicht unterstützt.");
            if (src.Renderer.GetSignatures().Count > 0)
                session.Warnings.Add("Das Dokument ist digital signiert. Änderungen machen die vorhandenen Signaturen ungültig.");
            // The index must be built last, after Pages is fully populated.
            session.RebuildIndex();
            return session;
        }
        catch
        {
            // Disposing releases every source added so far before the exception propagates to the
            // caller.
            session.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Defaults are A4 portrait in PDF points; the blank PDF is loaded through the same FromBytes
    /// path as a real file.
    /// </summary>
    public static PdfSession CreateBlank(int pageCount = 1, double width = 595.28, double height = 841.89, string name = "Neues Dokument.pdf")
    {
        var s = FromBytes(BlankPdf.Create(pageCount, width, height), name);
        s._forceDirty = false;
        return s;
    }

    /// <summary>
    /// Lazy iterator: pages are read from the renderer only when the result is enumerated, which
    /// FromBytes does through AddRange and InsertDocument through ToList.
    /// </summary>
    private IEnumerable<PageEntry> CreateEntries(SourceDocument src, IEnumerable<int> indices)
    {
        foreach (int i in indices)
            yield return new PageEntry(src, i, src.Renderer.GetGeometry(i));
    }

    /// <summary>
    /// Replaces Properties outright, so a later inserted document would overwrite the metadata if
    /// this were called for it; only FromBytes calls it.
    /// </summary>
    private void LoadProperties(SourceDocument src)
    {
        var r = src.Renderer;
        Properties = new DocumentProperties
        {
            Title = r.GetMetaText("Title"),
            Author = r.GetMetaText("Author"),
            Subject = r.GetMetaText("Subject"),
            Keywords = r.GetMetaText("Keywords"),
            Creator = r.GetMetaText("Creator"),
            Producer = r.GetMetaText("Producer"),
            CreationDate = r.GetMetaText("CreationDate"),
            ModDate = r.GetMetaText("ModDate"),
        };
    }

    /// <summary>
    /// Positions are reassigned from scratch, so the cost is linear in the page count on every page
    /// change.
    /// </summary>
    private void RebuildIndex()
    {
        _pageIndex.Clear();
        for (int i = 0; i < Pages.Count; i++) _pageIndex[Pages[i]] = i;
    }

    /// <summary>Current position of a page, or -1 if it is not part of this document.</summary>
    public int IndexOf(PageEntry page) => _pageIndex.TryGetValue(page, out int i) ? i : -1;
    public bool Contains(PageEntry page) => _pageIndex.ContainsKey(page);

    /// <summary>
    /// The index is rebuilt before the event is raised, so handlers that call IndexOf see the new
    /// order.
    /// </summary>
    private void OnPagesChanged()
    {
        RebuildIndex();
        PagesChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnPageChanged(PageEntry page, EditObject? obj = null) =>
        PageChanged?.Invoke(this, new PageChangedEventArgs(page, obj));

    private void OnFormChanged(FormField? field) => FormChanged?.Invoke(this, field);

    #endregion

    #region Saving

    /// <summary>Writes the document as a single self-contained PDF.</summary>
    public byte[] WriteToBytes(SaveOptions? options = null) =>
        SessionWriter.Write(this, options ?? new SaveOptions());

    public void Save(string path, SaveOptions? options = null)
    {
        var bytes = WriteToBytes(options);
        WriteFileAtomic(path, bytes);
        MarkSaved(path);
    }

    /// <summary>Writes via a sibling temp file and atomically replaces the target – the original file is never half-written if saving fails.</summary>
    public static void WriteFileAtomic(string path, byte[] bytes)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(path))!;
        // The temp file sits in the target's own directory so the final move stays on one volume;
        // the dot prefix and eight hex characters of a new GUID keep concurrent saves from
        // colliding.
        var tmp = Path.Combine(dir, "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp");
        try
        {
            File.WriteAllBytes(tmp, bytes);
            // The target is replaced only after the full content is on disk, so a failed write
            // leaves the old file untouched.
            File.Move(tmp, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temp file no longer exists; this only removes leftovers
            // from a failed write or move.
            if (File.Exists(tmp)) File.Delete(tmp);
        }
    }

    /// <summary>
    /// Records the current history version as the clean point; undoing past it afterwards makes the
    /// session dirty again.
    /// </summary>
    public void MarkSaved(string path)
    {
        FilePath = path;
        DisplayName = Path.GetFileName(path);
        _savedVersion = History.Version;
        _forceDirty = false;
        DirtyChanged?.Invoke(this, EventArgs.Empty);
    }

    public void MarkDirty()
    {
        _forceDirty = true;
        DirtyChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Not recorded in History and does not touch dirty state.
    /// </summary>
    public void SetDisplayName(string name) => DisplayName = name;

    /// <summary>
    /// Both snapshots are cloned, and cloned again in each delegate, so later edits to Properties
    /// or to the caller's object cannot change what undo and redo restore. Changed is set only on
    /// the new state, so undo brings back the previous flag.
    /// </summary>
    public void SetProperties(DocumentProperties props)
    {
        var before = Properties.Clone();
        var after = props.Clone();
        after.Changed = true;
        History.Execute("Dokumenteigenschaften", () => Properties = after.Clone(), () => Properties = before.Clone());
    }

    /// <summary>
    /// Only the sources are released; pages, fields and history are left as they are.
    /// </summary>
    public void Dispose()
    {
        foreach (var s in _sources) s.Dispose();
        _sources.Clear();
    }

    #endregion

    #region Forms

    /// <summary>
    /// A field counts as active when at least one widget is on a page still in Pages whose
    /// ShowWidgets is set; fields whose pages were all deleted drop out of data import and reset.
    /// </summary>
    public IEnumerable<FormField> ActiveFields => Form.Fields.Where(f => f.Widgets.Any(w => Contains(w.Page) && w.Page.ShowWidgets));

    public IEnumerable<FormWidget> WidgetsOn(PageEntry page) =>
        page.ShowWidgets ? Form.Fields.SelectMany(f => f.Widgets).Where(w => w.Page == page) : Enumerable.Empty<FormWidget>();

    /// <summary>
    /// Runs once per loaded or inserted source and only for the given entries, so inserting
    /// selected pages loads just their widgets.
    /// </summary>
    private void LoadFields(SourceDocument src, IEnumerable<PageEntry> entries)
    {
        if (!src.Renderer.HasAcroForm) return;
        // Widgets are grouped into fields by full name (exact, case-sensitive), so a field with
        // widgets on several pages becomes one FormField with several widgets. The dictionary is
        // local, so a later inserted document with the same names gets separate fields.
        var fields = new Dictionary<string, FormField>(StringComparer.Ordinal);
        foreach (var entry in entries)
        {
            if (entry.Source != src) continue;
            List<FormFieldInfo> infos;
            // A page whose widgets cannot be read is skipped rather than failing the whole load.
            try { infos = src.Renderer.GetWidgets(entry.SourceIndex); }
            catch { continue; }
            foreach (var info in infos)
            {
                if (!fields.TryGetValue(info.FullName, out var field))
                {
                    field = new FormField
                    {
                        Name = info.FullName,
                        OriginalName = info.FullName,
                        Kind = info.Kind,
                        Flags = info.FieldFlags,
                        Tooltip = info.AlternateName,
                        FontSize = info.FontSize,
                        TextColor = info.TextColor,
                        Align = info.Alignment switch { 1 => TextAlign.Center, 2 => TextAlign.Right, _ => TextAlign.Left },
                        MaxLength = info.MaxLength,
                        DateFormat = ParseDateFormat(info.FormatScript),
                        Source = src,
                    };
                    field.Options = info.Options.Select(o => o.Label).ToList();
                    // Check box and radio values start empty and are filled below from the
                    // widgets' checked state.
                    field.Value = info.Kind switch
                    {
                        FormFieldKind.Text => info.Value,
                        FormFieldKind.ComboBox => info.Options.FirstOrDefault(o => o.Selected)?.Label ?? info.Value,
                        FormFieldKind.ListBox => string.Join("\n", info.Options.Where(o => o.Selected).Select(o => o.Label)),
                        _ => "",
                    };
                    fields[info.FullName] = field;
                    Form.Fields.Add(field);
                }
                // Bounds are converted to page space through the entry's geometry; Rotation
                // records the page's base rotation at load time.
                var widget = new FormWidget(field, entry)
                {
                    AnnotIndex = info.AnnotIndex,
                    Bounds = entry.Geometry.ToPageSpace(info.Rect),
                    ExportValue = info.Kind is FormFieldKind.CheckBox or FormFieldKind.RadioButton
                        ? (string.IsNullOrEmpty(info.ExportValue) ? "Yes" : info.ExportValue) : "",
                    Rotation = entry.Geometry.BaseRotation,
                    IsHidden = (info.AnnotFlags & (AnnotationFlag.Hidden | PdfiumNative.FPDF_ANNOT_FLAG_NOVIEW)) != 0,
                };
                field.Widgets.Add(widget);
                // Only the first checked widget sets the value, since later ones find it
                // non-empty; for a radio group this selects that widget's export value.
                if (info.IsChecked && field.Kind is FormFieldKind.CheckBox or FormFieldKind.RadioButton && string.IsNullOrEmpty(field.Value))
                    field.Value = widget.ExportValue;
            }
        }
        // The original value and widget list are captured only after all pages are processed, so
        // fields spread across pages record their full widget set.
        foreach (var f in fields.Values)
        {
            f.OriginalValue = f.Value;
            f.OriginalWidgets.AddRange(f.Widgets);
        }
    }

    /// <summary>Best-effort mapping of an Acrobat AFDate_* date format to a .NET date format.</summary>
    internal static string ParseDateFormat(string script)
    {
        // Tries a quoted custom format first, for example AFDate_FormatEx("dd.mm.yyyy") becoming
        // "dd.MM.yyyy"; otherwise looks for a numeric format index.
        if (string.IsNullOrEmpty(script)) return "";
        // AFDate_FormatEx("dd.mm.yyyy") etc.
        var m = System.Text.RegularExpressions.Regex.Match(script, @"AFDate_(?:Format|Keystroke)Ex\s*\(\s*[""']([^""']+)[""']");
        string? raw = null;
        if (m.Success) raw = m.Groups[1].Value;
        else
        {
            var m2 = System.Text.RegularExpressions.Regex.Match(script, @"AFDate_(?:Format|Keystroke)\s*\(\s*(\d+)");
            if (m2.Success)
            {
                // Index table for the numbered form: AFDate_Format(2) picks "mm/dd/yy", giving
                // "MM/dd/yy"; an index of 14 or more yields no format.
                string[] known = { "m/d", "m/d/yy", "mm/dd/yy", "mm/yy", "d-mmm", "d-mmm-yy", "dd-mmm-yy", "yy-mm-dd", "mmm-yy",
                    "mmmm-yy", "mmm d, yyyy", "mmmm d, yyyy", "m/d/yy h:MM tt", "m/d/yy HH:MM" };
                int idx = int.Parse(m2.Groups[1].Value);
                if (idx >= 0 && idx < known.Length) raw = known[idx];
            }
        }
        // Scripts matching neither pattern give an empty string, meaning no date format.
        return raw is null ? "" : AcrobatToNetDate(raw);
    }

    /// <summary>Converts an Acrobat date format (m=month, M=minute) into a .NET format string.</summary>
    public static string AcrobatToNetDate(string fmt)
    {
        // Only the case of m is swapped, so "m/d/yy h:MM tt" becomes "M/d/yy h:mm tt"; every other
        // character is copied unchanged.
        var sb = new System.Text.StringBuilder();
        foreach (var c in fmt)
        {
            sb.Append(c switch { 'm' => 'M', 'M' => 'm', 't' => 't', _ => c });
        }
        return sb.ToString();
    }

    /// <summary>
    /// Exact inverse of AcrobatToNetDate, so converting there and back returns the input.
    /// </summary>
    public static string NetToAcrobatDate(string fmt)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var c in fmt)
        {
            sb.Append(c switch { 'M' => 'm', 'm' => 'M', _ => c });
        }
        return sb.ToString();
    }

    public void SetFieldValue(FormField field, string value, string? mergeKey = null)
    {
        var old = field.Value;
        // Identical values add no history entry, so repeated writes of the same text do not dirty
        // the document.
        if (old == value) return;
        // The old value is captured here and the merge key is passed through to History.Execute.
        History.Execute($"Feld „{field.Name}“ ausfüllen",
            () => { field.Value = value; OnFormChanged(field); },
            () => { field.Value = old; OnFormChanged(field); },
            mergeKey);
    }

    /// <summary>Applies many values (CSV/data import) as a single undoable step. Returns the number of fields changed.</summary>
    public int SetFieldValues(IReadOnlyDictionary<string, string> values, string description = "Formulardaten übernehmen")
    {
        // Every old value is captured before any field changes, so one undo restores them all
        // together.
        var changes = new List<(FormField Field, string Old, string New)>();
        foreach (var field in ActiveFields)
        {
            // Keys are matched against the field's current Name using the comparer of the caller's
            // dictionary; fields with no entry are left alone.
            if (!values.TryGetValue(field.Name, out var raw)) continue;
            var v = NormalizeValueForField(field, raw);
            if (v != field.Value) changes.Add((field, field.Value, v));
        }
        // Returning 0 without a history entry lets callers tell an import that changed nothing.
        if (changes.Count == 0) return 0;
        History.Execute(description,
            () => { foreach (var c in changes) c.Field.Value = c.New; OnFormChanged(null); },
            () => { foreach (var c in changes) c.Field.Value = c.Old; OnFormChanged(null); });
        return changes.Count;
    }

    /// <summary>
    /// Coerces an imported value into the field's representation: checkbox "Ja"/"On" →
    /// export value or empty, radio-button export value by label or 1-based number, combo/list values
    /// case-insensitively to the closest option. Text values are cut to the maximum length.
    /// </summary>
    public static string NormalizeValueForField(FormField f, string raw)
    {
        raw ??= "";
        switch (f.Kind)
        {
            case FormFieldKind.CheckBox:
                // Tokens are compared after trimming and lowercasing, so " JA " and "True" both
                // count as checked; a value equal to any widget's export value also counts.
                bool on = raw.Trim().ToLowerInvariant() is "ja" or "on" or "yes" or "true" or "wahr" or "1" or "x" or "☑" or "✓" or "✔"
                          || f.Widgets.Any(w => string.Equals(w.ExportValue, raw.Trim(), StringComparison.OrdinalIgnoreCase));
                // A checked box stores the first widget's export value ("Yes" if the field has no
                // widgets); unchecked is the empty string.
                return on ? (f.Widgets.FirstOrDefault()?.ExportValue ?? "Yes") : "";
            case FormFieldKind.RadioButton:
            {
                var w = f.Widgets.FirstOrDefault(x => string.Equals(x.ExportValue, raw.Trim(), StringComparison.OrdinalIgnoreCase));
                if (w is not null) return w.ExportValue;
                // Example: widgets with export values "A" and "B" and input "2" give "B"; "0" or
                // "3" matches nothing and gives "".
                if (int.TryParse(raw.Trim(), out int n) && n >= 1 && n <= f.Widgets.Count) return f.Widgets[n - 1].ExportValue;
                return "";
            }
            case FormFieldKind.ComboBox:
            case FormFieldKind.ListBox:
            {
                // A multi-select list comes back from the data export as "A; B": each part is
                // matched to its option and the selection stored newline-joined.
                if (f.Kind == FormFieldKind.ListBox && f.IsMultiSelect)
                    return string.Join("\n", raw.Split(';', '\n').Select(p => f.Options.FirstOrDefault(o =>
                        string.Equals(o, p.Trim(), StringComparison.OrdinalIgnoreCase))).OfType<string>());
                // Case-insensitive match returns the option's own spelling; an unmatched value is
                // returned unchanged.
                var match = f.Options.FirstOrDefault(o => string.Equals(o, raw.Trim(), StringComparison.OrdinalIgnoreCase));
                if (match is null)
                {
                    if (!f.IsEditableCombo && f.Kind != FormFieldKind.ListBox) return raw;
                    match = raw;
                }
                return match;
            }
            default:
                // Text and other kinds are cut to MaxLength when it is positive: MaxLength 5 turns
                // "Hello World" into "Hello".
                return f.MaxLength > 0 && raw.Length > f.MaxLength ? raw[..f.MaxLength] : raw;
        }
    }

    public void ResetForm()
    {
        // Only editable, non-read-only active fields with a value are cleared; each old value is
        // kept for undo.
        var changes = ActiveFields.Where(f => FormFieldInfo.IsEditableKind(f.Kind) && !f.IsReadOnly && f.Value != "").Select(f => (Field: f, Old: f.Value)).ToList();
        if (changes.Count == 0) return;
        History.Execute("Formular zurücksetzen",
            () => { foreach (var c in changes) c.Field.Value = ""; OnFormChanged(null); },
            () => { foreach (var c in changes) c.Field.Value = c.Old; OnFormChanged(null); });
    }

    public void AddField(FormField field) => AddFields(new[] { field }, "Feld „" + field.Name + "“ hinzufügen");

    public void AddFields(IReadOnlyList<FormField> fields, string description)
    {
        if (fields.Count == 0) return;
        // Undo removes each field by reference, so fields added after this step stay in place.
        History.Execute(description,
            () => { Form.Fields.AddRange(fields); OnFormChanged(null); },
            () => { foreach (var f in fields) Form.Fields.Remove(f); OnFormChanged(null); });
    }

    public void DeleteFields(IReadOnlyList<FormField> fields)
    {
        if (fields.Count == 0) return;
        // Positions are sorted ascending so undo can reinsert in that order and each field lands
        // back at its former index.
        var positions = fields.Select(f => (Field: f, Index: Form.Fields.IndexOf(f))).OrderBy(p => p.Index).ToList();
        History.Execute(fields.Count == 1 ? $"Feld „{fields[0].Name}“ löschen" : $"{fields.Count} Felder löschen",
            () =>
            {
                foreach (var (f, _) in positions)
                {
                    Form.Fields.Remove(f);
                    // Fields created in this session are only removed from the list; the others
                    // are also added to DeletedFields, and undo takes them out again.
                    if (!f.IsNew) Form.DeletedFields.Add(f);
                }
                OnFormChanged(null);
            },
            () =>
            {
                foreach (var (f, i) in positions)
                {
                    Form.DeletedFields.Remove(f);
                    // Clamping keeps the insert in range when the list has shrunk meanwhile; a
                    // field that was not in the list (index -1) goes to the front.
                    Form.Fields.Insert(Math.Min(Math.Max(0, i), Form.Fields.Count), f);
                }
                OnFormChanged(null);
            });
    }

    /// <summary>
    /// The caller has already edited the field and passes its state from before; the current state
    /// is captured here as the redo state.
    /// </summary>
    public void CommitFieldChange(FormField field, FieldState before, string description, string? mergeKey = null)
    {
        var after = field.CaptureState();
        // Every captured property is compared, and widgets by identity, bounds, page and export
        // value; if nothing differs no history entry is made.
        if (after.Name == before.Name && after.Flags == before.Flags && after.Tooltip == before.Tooltip && after.Value == before.Value &&
            after.Options.SequenceEqual(before.Options) && after.FontSize == before.FontSize && after.TextColor == before.TextColor && after.Align == before.Align &&
            after.MaxLength == before.MaxLength && after.DateFormat == before.DateFormat && after.BorderColor == before.BorderColor && after.BackgroundColor == before.BackgroundColor &&
            after.Widgets.Count == before.Widgets.Count &&
            after.Widgets.Zip(before.Widgets).All(p => ReferenceEquals(p.First.Widget, p.Second.Widget) && p.First.Bounds == p.Second.Bounds &&
                                                       ReferenceEquals(p.First.Page, p.Second.Page) && p.First.ExportValue == p.Second.ExportValue))
            return;
        // Pushed rather than executed because the change is already applied; the event is raised
        // once here for the live edit.
        History.Push(new UndoAction(description, () => { field.RestoreState(before); OnFormChanged(field); }, () => { field.RestoreState(after); OnFormChanged(field); }) { MergeKey = mergeKey });
        OnFormChanged(field);
    }

    #endregion

    #region Mark-up objects

    public void AddObject(PageEntry page, EditObject obj, string? description = null) =>
        AddObjects(new[] { (page, obj) }, description ?? obj.DisplayName + " einfügen");

    public void AddObjects(IReadOnlyList<(PageEntry Page, EditObject Obj)> items, string description)
    {
        if (items.Count == 0) return;
        History.Execute(description,
            () => { foreach (var (page, obj) in items) page.Objects.Add(obj); foreach (var p in items.Select(i => i.Page).Distinct()) OnPageChanged(p); },
            () => { foreach (var (page, obj) in items) page.Objects.Remove(obj); foreach (var p in items.Select(i => i.Page).Distinct()) OnPageChanged(p); });
    }

    public void RemoveObjects(IReadOnlyList<(PageEntry Page, EditObject Obj)> items)
    {
        if (items.Count == 0) return;
        // Objects not found on their page are dropped; ascending order lets undo reinsert lower
        // indices first, e.g. objects at 1 and 3 go back to 1 and then 3.
        var positions = items.Select(i => (i.Page, i.Obj, Index: i.Page.Objects.IndexOf(i.Obj))).Where(p => p.Index >= 0).OrderBy(p => p.Index).ToList();
        if (positions.Count == 0) return;
        History.Execute(positions.Count == 1 ? positions[0].Obj.DisplayName + " löschen" : $"{positions.Count} Objekte löschen",
            () => { foreach (var (page, obj, _) in positions) page.Objects.Remove(obj); foreach (var p in positions.Select(p => p.Page).Distinct()) OnPageChanged(p); },
            () => { foreach (var (page, obj, index) in positions) page.Objects.Insert(Math.Min(index, page.Objects.Count), obj); foreach (var p in positions.Select(p => p.Page).Distinct()) OnPageChanged(p); });
    }

    /// <summary>
    /// before must be a clone made by the caller before the edit. CopyFrom restores values into the
    /// same instance, so references held by views stay valid across undo and redo.
    /// </summary>
    public void CommitObjectChange(PageEntry page, EditObject obj, EditObject before, string description, string? mergeKey = null)
    {
        var after = obj.Clone();
        History.Push(new UndoAction(description, () => { obj.CopyFrom(before); OnPageChanged(page, obj); }, () => { obj.CopyFrom(after); OnPageChanged(page, obj); }) { MergeKey = mergeKey });
        OnPageChanged(page, obj);
    }

    public void ModifyObjects(IReadOnlyList<(PageEntry Page, EditObject Obj)> items, Action<EditObject> change, string description)
    {
        if (items.Count == 0) return;
        // Snapshots are taken before and after applying change to every object; befores[k] and
        // afters[k] line up with items[k].
        var befores = items.Select(i => i.Obj.Clone()).ToList();
        foreach (var (_, obj) in items) change(obj);
        var afters = items.Select(i => i.Obj.Clone()).ToList();
        History.Push(new UndoAction(description,
            () => { for (int k = 0; k < items.Count; k++) items[k].Obj.CopyFrom(befores[k]); foreach (var p in items.Select(i => i.Page).Distinct()) OnPageChanged(p); },
            () => { for (int k = 0; k < items.Count; k++) items[k].Obj.CopyFrom(afters[k]); foreach (var p in items.Select(i => i.Page).Distinct()) OnPageChanged(p); }));
        foreach (var p in items.Select(i => i.Page).Distinct()) OnPageChanged(p);
    }

    public void ReorderObject(PageEntry page, EditObject obj, bool toFront)
    {
        int old = page.Objects.IndexOf(obj);
        if (old < 0) return;
        // Bringing to front moves the object to the end of the list, sending back moves it to
        // index 0; undo reinserts it at its old index.
        int target = toFront ? page.Objects.Count - 1 : 0;
        if (old == target) return;
        History.Execute(toFront ? "In den Vordergrund" : "In den Hintergrund",
            () => { page.Objects.Remove(obj); page.Objects.Insert(target, obj); OnPageChanged(page); },
            () => { page.Objects.Remove(obj); page.Objects.Insert(old, obj); OnPageChanged(page); });
    }

    #endregion

    #region Pages

    /// <summary>
    /// Snapshots page order and each page's ExtraRotation, runs the change, and records an undo
    /// step only if order or any rotation differs. Undo and redo rebuild the list from the
    /// snapshots.
    /// </summary>
    private void ChangePages(string description, Action change)
    {
        var beforeOrder = Pages.ToList();
        var beforeRot = beforeOrder.ToDictionary(p => p, p => p.ExtraRotation);
        change();
        var afterOrder = Pages.ToList();
        var afterRot = afterOrder.ToDictionary(p => p, p => p.ExtraRotation);
        // Rotations are compared for pages that existed before, so a pure insert is caught by the
        // order comparison instead.
        if (beforeOrder.SequenceEqual(afterOrder) && beforeRot.All(kv => afterRot.TryGetValue(kv.Key, out int r) && r == kv.Value))
            return;
        History.Push(new UndoAction(description,
            () => { restore(beforeOrder, beforeRot); },
            () => { restore(afterOrder, afterRot); }));
        OnPagesChanged();
        // Form listeners are notified too, because ActiveFields depends on which pages are in
        // Pages.
        OnFormChanged(null);

        void restore(List<PageEntry> order, Dictionary<PageEntry, int> rot)
        {
            Pages.Clear();
            Pages.AddRange(order);
            // Pages removed by the change still have entries in the snapshot, so undoing a delete
            // also restores their rotation.
            foreach (var kv in rot) kv.Key.ExtraRotation = kv.Value;
            OnPagesChanged();
            OnFormChanged(null);
        }
    }

    public void RotatePages(IReadOnlyList<PageEntry> pages, int delta)
    {
        if (pages.Count == 0) return;
        ChangePages(pages.Count == 1 ? "Seite drehen" : $"{pages.Count} Seiten drehen",
            () => { foreach (var p in pages) p.ExtraRotation = ((p.ExtraRotation + delta) % 360 + 360) % 360; });
    }

    public void DeletePages(IReadOnlyList<PageEntry> pages)
    {
        var set = pages.Where(Contains).ToHashSet();
        if (set.Count == 0) return;
        // Pages not in the document are ignored, and a deletion that would leave no page is
        // rejected with an exception.
        if (set.Count >= Pages.Count) throw new InvalidOperationException("Mindestens eine Seite muss erhalten bleiben.");
        ChangePages(set.Count == 1 ? "Seite löschen" : $"{set.Count} Seiten löschen",
            () => Pages.RemoveAll(set.Contains));
    }

    public void ReorderPages(IReadOnlyList<PageEntry> newOrder)
    {
        // A new order with a different count or with pages outside the document is silently
        // ignored.
        if (newOrder.Count != Pages.Count || newOrder.Except(Pages).Any()) return;
        ChangePages("Seiten neu anordnen",
            () => { Pages.Clear(); Pages.AddRange(newOrder); });
    }

    /// <summary>
    /// Moves <paramref name="pages"/> as a contiguous block to just before the element at
    /// <paramref name="targetIndex"/> of the current order (which may equal Pages.Count to
    /// move them to the end). The relative order of the moved block is preserved.
    /// </summary>
    public void MoveWholePages(IReadOnlyList<PageEntry> pages, int targetIndex)
    {
        var moving = pages.Where(Contains).Distinct().ToList();
        if (moving.Count == 0) return;
        ChangePages(moving.Count == 1 ? "Seite verschieben" : $"{moving.Count} Seiten verschieben", () =>
        {
            // Index the target against the order with the moved (selected) pages removed,
            // so drops between/inside the block land exactly where the user pointed.
            int insertAt = Pages.Take(Math.Clamp(targetIndex, 0, Pages.Count)).Count(p => !moving.Contains(p));
            Pages.RemoveAll(moving.Contains);
            Pages.InsertRange(Math.Clamp(insertAt, 0, Pages.Count), moving);
        });
    }

    /// <summary>Duplicates each page right after the original.</summary>
    public void DuplicatePages(IReadOnlyList<PageEntry> pages)
    {
        var list = pages.Where(Contains).Distinct().ToList();
        if (list.Count == 0) return;
        ChangePages(list.Count == 1 ? "Seite duplizieren" : $"{list.Count} Seiten duplizieren", () =>
        {
            foreach (var p in list)
            {
                // The index is looked up again for each page because earlier inserts shift
                // positions: duplicating A and B in A B gives A A' B, then A A' B B'.
                int idx = Pages.IndexOf(p);
                Pages.Insert(idx + 1, p.CloneAsDuplicate());
            }
        });
    }

    public PageEntry InsertBlankPage(int index, double width = 595.28, double height = 841.89)
    {
        // The page has no source, so GetPageText returns empty text for it and LoadFields never
        // sees it.
        var page = new PageEntry(null, 0, new PageGeometry(new PdfBox(0, 0, width, height), 0));
        ChangePages("Leere Seite einfügen", () => Pages.Insert(Math.Clamp(index, 0, Pages.Count), page));
        return page;
    }

    public IReadOnlyList<PageEntry> InsertDocument(byte[] bytes, string? password, string name, int index, IReadOnlyList<int>? pageIndices = null)
    {
        var src = new SourceDocument(bytes, password, name);
        _sources.Add(src);
        // Requested indices outside the source's page range are dropped, so the returned list may
        // be shorter than requested.
        var indices = pageIndices ?? Enumerable.Range(0, src.PageCount).ToList();
        var entries = CreateEntries(src, indices.Where(i => i >= 0 && i < src.PageCount)).ToList();
        LoadFields(src, entries);
        // Only the page insertion is undoable; the source and its fields stay loaded after undo.
        ChangePages(entries.Count == 1 ? "Seite einfügen" : $"{entries.Count} Seiten einfügen",
            () => Pages.InsertRange(Math.Clamp(index, 0, Pages.Count), entries));
        return entries;
    }

    public PageEntry InsertImagePage(byte[] imageBytes, string name, int index)
    {
        var pdf = ImagePdf.Create(new[] { imageBytes }, 18);
        // The generated PDF is inserted through the same path as a document, and its first page
        // entry is returned.
        return InsertDocument(pdf, null, name, index)[0];
    }

    #endregion

    #region Text / search

    public PageText GetPageText(PageEntry page)
    {
        // Blank pages have no source and therefore no text.
        if (page.Source is null) return PageText.Empty;
        var key = (page.Source.Id, page.SourceIndex);
        // The lock covers only dictionary access; extraction runs outside it, so two threads may
        // both extract one page and the later result overwrites the earlier.
        lock (_textCache) { if (_textCache.TryGetValue(key, out var t)) return t; }
        var text = page.Source.Renderer.GetText(page.SourceIndex);
        lock (_textCache) _textCache[key] = text;
        return text;
    }

    /// <summary>Culture-correct case-(in)sensitive search over all pages. Yields hits per page as they are found.</summary>
    public IEnumerable<SearchHit> Search(string query, bool matchCase = false, bool wholeWord = false, CancellationToken cancel = default)
    {
        if (string.IsNullOrWhiteSpace(query)) yield break;
        var compare = CultureInfo.CurrentCulture.CompareInfo;
        // Without matchCase, case and non-spacing marks such as accents are ignored, so a query
        // "ecole" can also match "École".
        var options = matchCase ? CompareOptions.None : CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace;
        // Searches a copy of the page list, so pages changing while the lazy results are consumed
        // do not break the enumeration.
        foreach (var page in Pages.ToList())
        {
            cancel.ThrowIfCancellationRequested();
            var t = GetPageText(page);
            if (t.Length == 0) continue;
            // Line breaks are swapped one for one with spaces, keeping string length, so hit
            // offsets still index into the page text for GetLineRects.
            string hay = t.Text.Replace('\r', ' ').Replace('\n', ' ');
            int pos = 0;
            while (pos < hay.Length)
            {
                int at = compare.IndexOf(hay.AsSpan(pos), query.AsSpan(), options, out int matched);
                if (at < 0) break;
                int start = pos + at;
                // Advancing by at least one character prevents an endless loop when the culture
                // comparison reports a zero-length match.
                pos = start + Math.Max(1, matched);
                // Rejected hits have already advanced pos, so the search continues after them.
                if (wholeWord && !IsWordBoundary(hay, start, matched)) continue;
                var rects = t.GetLineRects(start, matched);
                // Context takes up to 30 characters on each side, with an ellipsis where the
                // snippet was cut.
                int cs = Math.Max(0, start - 30), ce = Math.Min(hay.Length, start + matched + 30);
                var ctx = (cs > 0 ? "…" : "") + hay[cs..ce].Trim() + (ce < hay.Length ? "…" : "");
                yield return new SearchHit(page, start, matched, rects, ctx);
            }
        }
    }

    private static bool IsWordBoundary(string s, int start, int length)
    {
        // Only letters and digits count as word characters, so "Test" is a whole word in "(Test)"
        // but not in "Tests".
        bool left = start == 0 || !char.IsLetterOrDigit(s[start - 1]);
        bool right = start + length >= s.Length || !char.IsLetterOrDigit(s[start + length]);
        return left && right;
    }

    #endregion
}
