/*
 * Turns an edited PdfSession into PDF bytes. Write holds a global lock while the private Writer
 * opens the primary source for modification, reuses or imports each page in the requested order,
 * rebuilds the page tree, and either keeps or strips form widgets. It then hands the fields to
 * FieldWriter and draws each edit object into page content or as an annotation. After that, Write
 * can flatten the result with PDFium, then sign it or reapply security. Writer's steps share the
 * placed-page list, the entry-to-page map and the captured widget dictionaries, so Run's call
 * order must stay as written.
 */
using SymeVel.Core.Model;
using SymeVel.Core.Session;
using SymeVel.Core.Pdfium;
using System.Runtime.InteropServices;

namespace SymeVel.Core.Writing;

/// <summary>Serializes a session to PDF bytes.</summary>
public static class SessionWriter
{
    /// <summary>PDFsharp is not thread-safe: two workers writing in parallel reset each other's state,
    /// so every write runs under this lock.</summary>
    internal static readonly object WriteLock = new();

    /// <summary>
    /// Returns the final bytes after up to three passes: the Writer, an optional flatten, then
    /// signing or a reopen to apply security; all passes run inside WriteLock.
    /// </summary>
    public static byte[] Write(PdfSession session, SaveOptions options)
    {
        SystemFontResolver.Install();
        byte[] result;
        lock (WriteLock)
        {
            result = new Writer(session, options).Run();
            // The signature covers every byte, so after a flatten the signature is the last thing.
            if (options.Flatten) result = PdfiumDocument.Flatten(result);
            // Flatten and signing reopen the written bytes, so the Writer left them unencrypted and
            // the last step applies the security.
            var security = options.Security ?? session.Security;
            if (options.Signature is { } signature)
            {
                var pageOf = options.Pages ?? session.Pages;
                // The signature page is located in the same list that drove page placement, so the
                // index matches the output order; no page, or a page not in that list, gives -1.
                var pageIndex = options.Signature.Page is null ? -1 : pageOf.ToList().IndexOf(options.Signature.Page);
                result = DigitalSigner.Sign(result, signature, pageIndex, options.Signature.Page?.Geometry, security);
            }
            else if (options.Flatten && security is not null)
            {
                // The Writer skipped security because Flatten is set, so these bytes are
                // unencrypted and can be opened without a password. Only a non-null security value
                // reaches this branch.
                using var doc = PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(result), PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify);
                ApplySecurity(doc, security);
                using var ms = new MemoryStream();
                doc.Save(ms, false);
                result = ms.ToArray();
            }
        }
        return result;
    }

    /// <summary>Opens a source for editing. Encrypted sources, and sources PDFsharp cannot read, run the PDFium
    /// normalisation first.</summary>
    internal static PdfSharp.Pdf.PdfDocument OpenWithPdfSharp(SourceDocument src, PdfSharp.Pdf.IO.PdfDocumentOpenMode mode)
    {
        // Encrypted sources skip the direct PDFsharp attempt and go straight to PDFium.
        if (!src.Renderer.IsEncrypted)
        {
            // Any exception from PDFsharp is swallowed, so an unreadable file falls through to the
            // PDFium path instead of failing.
            try { return PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(src.Bytes), mode); }
            catch { }
        }
        // PDFium opens the source with its password and saves a copy without security, so PDFsharp
        // always receives unencrypted bytes; the PDFium document is disposed when the method
        // returns.
        using var normalized = PdfiumDocument.Load(src.Bytes, src.Password);
        return PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(normalized.SaveCopy(removeSecurity: true)), mode);
    }

    /// <summary>PDFsharp only writes RC4-128 (V2) or AES-256 (V5). AES-128 (V4/R4) is promoted to V5-R6:
    /// stronger, and every viewer that understands AES-128 understands AES-256.</summary>
    internal static void ApplySecurity(PdfSharp.Pdf.PdfDocument doc, SecurityOptions? sec)
    {
        // Null leaves the document's existing encryption exactly as it was opened.
        if (sec is null) return;
        // If both passwords are empty, encryption is removed rather than written with empty
        // passwords.
        if (string.IsNullOrEmpty(sec.UserPassword) && string.IsNullOrEmpty(sec.OwnerPassword))
        {
            doc.SecurityHandler.SetEncryptionToNoneAndResetPasswords();
            return;
        }
        doc.SecurityHandler.SetEncryptionToV5(true);
        var s = doc.SecuritySettings;
        s.UserPassword = sec.UserPassword;
        // When no owner password is given, one is built from the user password, "#owner#" and
        // eight hex characters of a new GUID. It therefore differs from the user password and
        // changes on every save.
        s.OwnerPassword = string.IsNullOrEmpty(sec.OwnerPassword)
            ? sec.UserPassword + "#owner#" + Guid.NewGuid().ToString("N")[..8] : sec.OwnerPassword;
        // Each flag is a plain copy of a SecurityOptions switch. AllowPrint grants both normal and
        // full-quality printing, and AllowModify grants modification, page assembly and
        // annotations together.
        s.PermitPrint = sec.AllowPrint;
        s.PermitFullQualityPrint = sec.AllowPrint;
        s.PermitExtractContent = sec.AllowCopy;
        s.PermitModifyDocument = sec.AllowModify;
        s.PermitAssembleDocument = sec.AllowModify;
        s.PermitAnnotations = sec.AllowModify;
        s.PermitFormsFill = sec.AllowForms;
    }

    /// <summary>
    /// One output page: the session entry, the PDFsharp page object now in the document, and
    /// whether that page's own form widgets stay linked to the field tree.
    /// </summary>
    private sealed record Placed(PageEntry Entry, PdfSharp.Pdf.PdfPage Page, bool KeepWidgets);

    /// <summary>
    /// Holds the state of one write. Create a new instance per call: Run fills the fields step by
    /// step and never resets them.
    /// </summary>
    private sealed class Writer(PdfSession s, SaveOptions o)
    {
        private PdfSharp.Pdf.PdfDocument _doc = null!;
        private PdfSharp.Pdf.PdfDictionary? _acroForm;
        /// <summary>
        /// Caches each imported source, so every source is opened once however many of its pages
        /// are used.
        /// </summary>
        private readonly Dictionary<SourceDocument, PdfSharp.Pdf.PdfDocument> _imports = [];
        /// <summary>
        /// Pages in output order; RebuildPageTree writes /Kids in exactly this order.
        /// </summary>
        private readonly List<Placed> _placed = [];
        /// <summary>
        /// Widget dictionaries of kept pages, keyed by entry and by position in that page's /Annots
        /// array. Captured before FieldWriter runs.
        /// </summary>
        private readonly Dictionary<(PageEntry, int Index), PdfSharp.Pdf.PdfDictionary> _widgetDicts = [];
        private readonly Dictionary<PageEntry, Placed> _byEntry = [];
        /// <summary>
        /// Native pages of the primary document that no entry reuses; their widgets are removed
        /// from the field tree.
        /// </summary>
        private List<PdfSharp.Pdf.PdfPage> _deletedNative = [];

        public byte[] Run()
        {
            _doc = OpenWithPdfSharp(s.Primary, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify);
            _doc.Options.CompressContentStreams = true;
            _doc.Options.NoCompression = false;
            // PlacePages must run first, because every later step reads _placed or _byEntry.
            // CaptureWidgets runs before RegisterImportedFields renames any fields.
            PlacePages();
            CaptureWidgets();
            RebuildPageTree();
            ApplyRotationAndStripping();
            RegisterImportedFields();
            // The lambda resolves an entry to its output page and returns null for entries that
            // were not placed. The set passed to Apply holds only entries whose pages kept their
            // widgets.
            new FieldWriter(_doc, AcroForm, _widgetDicts, e => _byEntry.TryGetValue(e, out var p) ? p.Page : null)
                .Apply(s, _byEntry.Values.Where(p => p.KeepWidgets).Select(p => p.Entry).ToHashSet());
            WriteObjects();
            ApplyInfo();
            ApplySecurity();
            using var ms = new MemoryStream();
            _doc.Save(ms, false);
            return ms.ToArray();
        }

        /// <summary>
        /// Lazily finds or creates the catalog's /AcroForm as an indirect object with a /Fields
        /// array, then caches it so later calls share one dictionary.
        /// </summary>
        private PdfSharp.Pdf.PdfDictionary AcroForm()
        {
            if (_acroForm is not null) return _acroForm;
            var catalog = _doc.Internals.Catalog;
            var af = PdfLowLevel.GetDict(catalog, "/AcroForm");
            if (af is null)
            {
                af = PdfLowLevel.NewDict(_doc);
                catalog.Elements["/AcroForm"] = af.Reference;
            }
            if (PdfLowLevel.GetArray(af, "/Fields") is null) af.Elements["/Fields"] = new PdfSharp.Pdf.PdfArray(_doc);
            _acroForm = af;
            return af;
        }

        private PdfSharp.Pdf.PdfDocument Import(SourceDocument src)
        {
            if (!_imports.TryGetValue(src, out var d))
            {
                d = OpenWithPdfSharp(src, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
                _imports[src] = d;
            }
            return d;
        }

        /// <summary>The new page order: each native page is reused at most once, blank entries become new pages,
        /// all other entries import their page.</summary>
        private void PlacePages()
        {
            // Snapshot of the primary's pages taken before any AddPage call, so indices refer to
            // the original native pages only.
            var native = Enumerable.Range(0, _doc.PageCount).Select(i => _doc.Pages[i]).ToList();
            var usedNative = new HashSet<int>();
            var walkedFormCopy = new HashSet<(Guid, int)>();
            var source = o.Pages ?? s.Pages;
            foreach (var e in source)
            {
                PdfSharp.Pdf.PdfPage page;
                var keepWidgets = false;
                // A null source is a blank page, sized in points from the entry geometry.
                if (e.Source is null)
                {
                    page = _doc.AddPage();
                    page.Width = PdfSharp.Drawing.XUnit.FromPoint(e.Geometry.Width);
                    page.Height = PdfSharp.Drawing.XUnit.FromPoint(e.Geometry.Height);
                }
                else if (e.Source == s.Primary && e.ShowWidgets && e.SourceIndex < native.Count && usedNative.Add(e.SourceIndex))
                {
                    // A native page is reused only if it comes from the primary, shows widgets,
                    // has an index in range, and has not been claimed already. For entries [P0,
                    // P0, P1] the second P0 fails the last test and is imported as a copy.
                    page = native[e.SourceIndex];
                    keepWidgets = true;
                }
                else
                {
                    // Imported pages include primary pages that failed the reuse test. Their
                    // keepWidgets stays false because the source is the primary, so their widgets
                    // are stripped later.
                    var imported = Import(e.Source);
                    page = _doc.AddPage(imported.Pages[e.SourceIndex]);
                    // Only once per source page — copying the form again would duplicate fields and widgets.
                    keepWidgets = e.Source != s.Primary && e.ShowWidgets
                        && walkedFormCopy.Add((e.Source!.Id, e.SourceIndex));
                }
                var placed = new Placed(e, page, keepWidgets);
                _placed.Add(placed);
                _byEntry[e] = placed;
            }
            // For a three-page primary where only pages 0 and 1 were reused, this list holds page
            // 2 alone.
            _deletedNative = native.Where((_, i) => !usedNative.Contains(i)).ToList();
        }

        private void CaptureWidgets()
        {
            foreach (var p in _placed.Where(p => p.KeepWidgets))
            {
                var annots = PdfLowLevel.GetArray(p.Page, "/Annots");
                if (annots is null) continue;
                // The index counts every element of /Annots, not just widgets, so keys keep the
                // original array positions.
                for (var i = 0; i < annots.Elements.Count; i++)
                {
                    if (PdfLowLevel.Dict(annots.Elements[i]) is { } d && PdfLowLevel.GetName(d, "/Subtype") == "/Widget")
                        _widgetDicts[(p.Entry, i)] = d;
                }
            }
        }

        /// <summary>PDFsharp has no Page.Remove(): the /Kids array is rebuilt from the placed pages, and the
        /// widgets of native pages that are no longer used are removed from the field tree.</summary>
        private void RebuildPageTree()
        {
            var pages = _doc.Pages;   // triggers self-repair if /Pages is missing
            // /Kids is cleared and refilled, which produces a flat tree holding exactly the placed
            // pages. Any existing /Kids array is reused as the container.
            var kids = pages.Elements.GetArray("/Kids") ?? new PdfSharp.Pdf.PdfArray(_doc);
            kids.Elements.Clear();
            foreach (var p in _placed)
            {
                kids.Elements.Add(p.Page.Reference);
                p.Page.Elements["/Parent"] = pages.Reference;
            }
            pages.Elements["/Kids"] = kids;
            // /Count must equal the number of placed pages, because the kids were just replaced.
            pages.Elements.SetInteger("/Count", _placed.Count);
            // Pages dropped from the tree still hold widgets that /Fields references, so each
            // widget is unlinked from the field hierarchy. ToList iterates over a snapshot of
            // /Annots.
            foreach (var p in _deletedNative)
            {
                var annots = PdfLowLevel.GetArray(p, "/Annots");
                if (annots is not null)
                    foreach (var a in annots.Elements.ToList())
                        if (PdfLowLevel.Dict(a) is { } d && PdfLowLevel.GetName(d, "/Subtype") == "/Widget")
                            RemoveFromFieldTree(d);
            }
        }

        private void ApplyRotationAndStripping()
        {
            foreach (var p in _placed)
            {
                var rot = p.Entry.Rotation;
                // /Rotate is written when the rotation is non-zero, or when the page already has
                // one, so a rotation of 0 overwrites an inherited value. Otherwise the page is
                // left untouched.
                if (rot != 0 || p.Page.Elements["/Rotate"] is not null)
                    p.Page.Elements.SetInteger("/Rotate", rot);
                // Blank pages are skipped. Native pages always have KeepWidgets set, so only
                // imported copies reach the stripping step.
                if (!p.KeepWidgets && p.Entry.Source is not null)
                {
                    // Widgets on pages without priority are removed — in /Annots (here) and in the field hierarchy (FieldWriter).
                    if (PdfLowLevel.GetArray(p.Page, "/Annots") is { } annots)
                    {
                        // A new array is built instead of editing in place. Non-dictionary entries
                        // are kept, and Widget and Popup annotations are dropped.
                        var kept = new PdfSharp.Pdf.PdfArray(_doc);
                        foreach (var a in annots.Elements)
                            if (PdfLowLevel.Dict(a) is not { } d
                                || (PdfLowLevel.GetName(d, "/Subtype") != "/Widget" && PdfLowLevel.GetName(d, "/Subtype") != "/Popup"))
                                kept.Elements.Add(a);
                        // An array left empty is removed instead of being written as [].
                        if (kept.Elements.Count == 0) p.Page.Elements.Remove("/Annots");
                        else p.Page.Elements["/Annots"] = kept;
                    }
                }
            }
        }

        private void RegisterImportedFields()
        {
            // Only imported pages that kept their widgets have fields missing from the primary's
            // /Fields.
            var imported = _placed.Where(p => p.KeepWidgets && p.Entry.Source != s.Primary).ToList();
            if (imported.Count == 0) return;
            var acro = AcroForm();
            var fields = PdfLowLevel.GetArray(acro, "/Fields")!;
            // Existing root field names, with an empty string standing in for a missing /T;
            // ordinal comparison makes the check case-sensitive.
            var names = new HashSet<string>(fields.Elements.Select(e => PdfLowLevel.Dict(e)).Where(d => d is not null)
                .Select(d => PdfLowLevel.GetText(d!, "/T") ?? ""), StringComparer.Ordinal);
            // Roots are compared by reference, so a root reached through several widgets is
            // registered once.
            var roots = new HashSet<PdfSharp.Pdf.PdfDictionary>(fields.Elements.Select(e => PdfLowLevel.Dict(e)).Where(d => d is not null)!,
                ReferenceEqualityComparer.Instance);
            foreach (var p in imported)
            {
                var annots = PdfLowLevel.GetArray(p.Page, "/Annots");
                if (annots is null) continue;
                foreach (var a in annots.Elements)
                {
                    if (PdfLowLevel.Dict(a) is not { } wd || PdfLowLevel.GetName(wd, "/Subtype") != "/Widget") continue;
                    wd.Elements["/P"] = p.Page.Reference;   // /P must point at the page, not the unsaved copy
                    var root = wd;
                    for (var i = 0; i < 32; i++)   // walk up /Parent; the bound stops self-references
                    {
                        var parent = PdfLowLevel.GetDict(root, "/Parent");
                        if (parent is null) break;
                        root = parent;
                    }
                    // A root already in /Fields, whether from the primary or from an earlier
                    // widget of the same field, is not added again.
                    if (roots.Contains(root)) continue;
                    var name = PdfLowLevel.GetText(root, "/T") ?? "";
                    // A clashing name gets the first free numeric suffix. With "Name" and "Name_2"
                    // taken, the new root becomes "Name_3". Nameless roots are never renamed.
                    if (name.Length > 0 && names.Contains(name))
                    {
                        var n = 2;
                        while (names.Contains($"{name}_{n}")) n++;
                        name = $"{name}_{n}";
                        root.Elements["/T"] = PdfLowLevel.Str(name);
                    }
                    names.Add(name); roots.Add(root);
                    // /Fields may hold only references, so a root without an object number is
                    // registered first.
                    if (root.Reference is null) _doc.Internals.AddObject(root);
                    fields.Elements.Add(root.Reference!);
                }
            }
            FieldWriter.EnsureDefaultResources(_doc, acro); // keep open fields drawn/exported after flatten
        }

        internal void RemoveFromFieldTree(PdfSharp.Pdf.PdfDictionary widget)
            => FieldWriter.RemoveFromFieldTree(_doc, AcroForm(), widget);

        private void WriteObjects()
        {
            foreach (var p in _placed)
            {
                if (p.Entry.Objects.Count == 0) continue;
                var content = new System.Text.StringBuilder();
                PdfSharp.Pdf.PdfDictionary? res = null;
                foreach (var obj in p.Entry.Objects)
                {
                    // An object becomes an annotation if it demands it or if embedding is
                    // disabled; otherwise it is drawn into the page content.
                    var asAnnot = obj.AlwaysAnnotation || !o.EmbedObjects;
                    try
                    {
                        if (obj is MarkupObject markup)
                        {
                            if (asAnnot) AddMarkupAnnotation(p, markup);
                            else
                            {
                                // Page resources are fetched only once something is embedded, and
                                // then shared by all objects on the page.
                                res ??= PdfLowLevel.PageResources(_doc, p.Page);
                                content.AppendLine(MarkupContent(p, markup, res));
                            }
                            continue;
                        }
                        var (form, toUser) = BuildForm(p.Entry, obj);
                        if (asAnnot)
                        {
                            AddObjectAnnotation(p, obj, form, toUser);
                        }
                        else
                        {
                            res ??= PdfLowLevel.PageResources(_doc, p.Page);
                            // The form is registered as a named XObject and drawn as q [gs] cm Do
                            // Q, so its graphics state cannot leak into later objects.
                            var name = PdfLowLevel.AddResource(_doc, res, "/XObject", form, "PeldevioX");
                            content.Append("q ");
                            // Opacity 0.999 and above counts as opaque, so no ExtGState is added.
                            if (obj.Opacity < 0.999)
                            {
                                var gs = PdfLowLevel.NewExtGState(_doc, obj.Opacity);
                                content.Append(PdfLowLevel.AddResource(_doc, res, "/ExtGState", gs, "PeldevioGS")).Append(" gs ");
                            }
                            content.Append(PdfLowLevel.MatrixOp(toUser)).Append(' ').Append(name).AppendLine(" Do Q");
                        }
                    }
                    catch (Exception ex)
                    {
                        // The wrapped message carries the object's display name and its 1-based
                        // position in the session's page list.
                        throw new InvalidOperationException(
                            $"„{obj.DisplayName}“ auf Seite {s.IndexOf(p.Entry) + 1} konnte nicht geschrieben werden: {ex.Message}", ex);
                    }
                }
                // All embedded objects of a page are appended as a single content block.
                if (content.Length > 0) PdfLowLevel.AppendPageContent(_doc, p.Page, content.ToString());
            }
        }

        /// <summary>
        /// Renders the object into a Form XObject of its local size and returns the matrix that
        /// places that form in the page's user space.
        /// </summary>
        private (PdfSharp.Pdf.Advanced.PdfFormXObject Form, Matrix2D ToUser) BuildForm(PageEntry entry, EditObject obj)
        {
            var (localW, localH) = obj.LocalSize;
            // A minimum of 0.5 pt keeps zero-sized objects from producing an empty form box.
            localW = Math.Max(0.5, localW);
            localH = Math.Max(0.5, localH);
            // XForm draws with a top-left origin (flipped handedness) — renderers draw in the local handedness.
            var xf = new PdfSharp.Drawing.XForm(_doc, PdfSharp.Drawing.XUnit.FromPoint(localW), PdfSharp.Drawing.XUnit.FromPoint(localH));
            using (var gfx = PdfSharp.Drawing.XGraphics.FromForm(xf))
                ObjectRenderer.Draw(gfx, obj, localW, localH);
            var stream = PdfLowLevel.GetFormXObject(xf);
            // The flip y → localH − y is its own inverse, so it serves in both directions. With
            // localH 20, y 0 maps to 20 and back to 0.
            var localToForm = new Matrix2D(1, 0, 0, -1, 0, localH); // local → form with the PDF origin
            // The flip, the object's local-to-page transform and the page-to-user transform are
            // composed into one matrix, which is used both as the cm operand and as the annotation
            // /Matrix.
            var toUser = localToForm.Then(obj.LocalToPage).Then(entry.Geometry.PageToUser);
            return (stream, toUser);
        }

        /// <summary>
        /// Creates an indirect annotation with the common keys and appends it to the page's
        /// /Annots.
        /// </summary>
        private PdfSharp.Pdf.PdfDictionary NewAnnotation(Placed p, string subtype, PdfBox rect)
        {
            var a = PdfLowLevel.NewDict(_doc);
            a.Elements["/Type"] = new PdfSharp.Pdf.PdfName("/Annot");
            a.Elements["/Subtype"] = new PdfSharp.Pdf.PdfName(subtype);
            a.Elements["/Rect"] = PdfLowLevel.RectArray(_doc, rect);
            a.Elements["/P"] = p.Page.Reference;
            // Flag 4 is the PDF Print flag, so the annotation also appears in printed output.
            a.Elements["/F"] = new PdfSharp.Pdf.PdfInteger(4);
            // A fresh GUID gives every annotation a distinct /NM.
            a.Elements["/NM"] = PdfLowLevel.Str("symevel-" + Guid.NewGuid().ToString("N"));
            a.Elements["/M"] = PdfLowLevel.Str(PdfLowLevel.PdfDate(DateTime.Now));
            var annots = PdfLowLevel.GetArray(p.Page, "/Annots");
            // A missing or indirect /Annots is replaced by a direct copy holding the same
            // elements, so adding to it never alters an indirect array that another object may
            // reference.
            if (annots is null || p.Page.Elements["/Annots"] is PdfSharp.Pdf.Advanced.PdfReference)
            {
                var copy = new PdfSharp.Pdf.PdfArray(_doc);
                if (annots is not null) foreach (var e in annots.Elements) copy.Elements.Add(e);
                annots = copy;
                p.Page.Elements["/Annots"] = annots;
            }
            annots.Elements.Add(a.Reference);
            return a;
        }

        private void AddObjectAnnotation(Placed p, EditObject obj, PdfSharp.Pdf.Advanced.PdfFormXObject form, Matrix2D toUser)
        {
            var (localW, localH) = obj.LocalSize;
            // Same 0.5 pt minimum as the form in BuildForm, so /Rect matches the appearance BBox.
            localW = Math.Max(0.5, localW);
            localH = Math.Max(0.5, localH);
            // /Rect is the bounding box of the transformed local box, so rotated objects get an
            // axis-aligned rectangle that encloses them.
            var rect = PdfLowLevel.TransformBox(toUser, 0, 0, localW, localH);
            // With /Matrix set, the appearance maps from form space straight onto the page,
            // matching /Rect.
            form.Elements["/Matrix"] = PdfLowLevel.MatrixArray(_doc, toUser);
            var subtype = obj switch
            {
                TextObject => "/FreeText",
                InkObject => "/Ink",
                ShapeObject { Kind: ShapeKind.Ellipse } => "/Circle",
                ShapeObject { Kind: ShapeKind.Line or ShapeKind.Arrow } => "/Line",
                ShapeObject => "/Square",
                NoteObject => "/Text",
                _ => "/Stamp",
            };
            var a = NewAnnotation(p, subtype, rect);
            var ap = new PdfSharp.Pdf.PdfDictionary(_doc);
            ap.Elements["/N"] = form.Reference;
            a.Elements["/AP"] = ap;
            if (obj.Opacity < 0.999) a.Elements["/CA"] = new PdfSharp.Pdf.PdfReal(Math.Round(obj.Opacity, 3));
            // The author defaults to the current OS user; NoteObject replaces it with the note's
            // own author below.
            a.Elements["/T"] = PdfLowLevel.Str(Environment.UserName);
            switch (obj)
            {
                case TextObject text:
                    a.Elements["/Contents"] = PdfLowLevel.Str(text.Text);
                    a.Elements["/DA"] = PdfLowLevel.Str($"/Helv {PdfLowLevel.F(text.FontSize)} Tf {PdfLowLevel.ColorOp(text.Color, false)}");
                    break;
                case InkObject ink:
                    a.Elements["/C"] = PdfLowLevel.ColorArray(_doc, ink.Color);
                    var inkPaths = new PdfSharp.Pdf.PdfArray(_doc);
                    var geometry = p.Entry.Geometry;
                    var toPage = obj.LocalToPage.Then(geometry.PageToUser);
                    foreach (var stroke in ink.Strokes)
                    {
                        var points = new PdfSharp.Pdf.PdfArray(_doc);
                        foreach (var pt in stroke)
                        {
                            // Stroke points are fractions of the local size. A point (0.5, 0.25)
                            // on a 100 × 40 object becomes local (50, 10) before the page and user
                            // transforms, and is rounded to 2 decimals.
                            var (px, py) = toPage.Transform(pt.X * localW, pt.Y * localH);
                            points.Elements.Add(new PdfSharp.Pdf.PdfReal(Math.Round(px, 2)));
                            points.Elements.Add(new PdfSharp.Pdf.PdfReal(Math.Round(py, 2)));
                        }
                        inkPaths.Elements.Add(points);
                    }
                    a.Elements["/InkList"] = inkPaths;
                    var bs = new PdfSharp.Pdf.PdfDictionary(_doc);
                    bs.Elements["/W"] = new PdfSharp.Pdf.PdfReal(ink.StrokeWidth);
                    a.Elements["/BS"] = bs;
                    break;
                case ShapeObject shape:
                    if (shape.StrokeColor is { } sc) a.Elements["/C"] = PdfLowLevel.ColorArray(_doc, sc);
                    if (shape.FillColor is { } fc) a.Elements["/IC"] = PdfLowLevel.ColorArray(_doc, fc);
                    if (shape.Kind is ShapeKind.Line or ShapeKind.Arrow)
                    {
                        var tp = obj.LocalToPage.Then(p.Entry.Geometry.PageToUser);
                        var (x1, y1) = tp.Transform(shape.Start.X * localW, shape.Start.Y * localH);
                        var (x2, y2) = tp.Transform(shape.End.X * localW, shape.End.Y * localH);
                        a.Elements["/L"] = new PdfSharp.Pdf.PdfArray(_doc, new PdfSharp.Pdf.PdfReal(x1), new PdfSharp.Pdf.PdfReal(y1),
                            new PdfSharp.Pdf.PdfReal(x2), new PdfSharp.Pdf.PdfReal(y2));
                        // Only the end of the line gets a closed arrowhead; the start stays plain.
                        if (shape.Kind == ShapeKind.Arrow)
                            a.Elements["/LE"] = new PdfSharp.Pdf.PdfArray(_doc, new PdfSharp.Pdf.PdfName("/None"), new PdfSharp.Pdf.PdfName("/ClosedArrow"));
                    }
                    break;
                case NoteObject note:
                    a.Elements["/Contents"] = PdfLowLevel.Str(note.Text);
                    a.Elements["/T"] = PdfLowLevel.Str(note.Author);
                    a.Elements["/Name"] = new PdfSharp.Pdf.PdfName("/Comment");
                    a.Elements["/C"] = PdfLowLevel.ColorArray(_doc, note.Color);
                    // The note is written with its popup closed.
                    a.Elements["/Open"] = new PdfSharp.Pdf.PdfBoolean(false);
                    break;
                case ImageObject image:
                    // The icon name and the contents label are chosen by IsSignature.
                    a.Elements["/Name"] = new PdfSharp.Pdf.PdfName(image.IsSignature ? "/SignHere" : "/Draft");
                    a.Elements["/Contents"] = PdfLowLevel.Str(image.IsSignature ? "Unterschrift" : "Bild");
                    break;
            }
        }

        /// <summary>
        /// Splits 0xRRGGBB into 0–1 components. For example, 0xFF8000 gives (1, 128/255 ≈ 0.502,
        /// 0).
        /// </summary>
        private static (double R, double G, double B) Rgb(uint c) => ((c >> 16 & 0xFF) / 255.0, (c >> 8 & 0xFF) / 255.0, (c & 0xFF) / 255.0);

        /// <summary>Markup drawn into the content stream: per rect a filled band for highlights, a line for
        /// underline and strike-out.</summary>
        private string MarkupContent(Placed p, MarkupObject m, PdfSharp.Pdf.PdfDictionary resources)
        {
            // The caller supplies the resources dictionary: page resources for embedded markup, or
            // a fresh dictionary for an annotation appearance.
            var g = new System.Text.StringBuilder("q ");
            var geometry = p.Entry.Geometry;
            if (m.Kind == MarkupKind.Highlight)
            {
                // Multiply: the ink stays readable, and recompressing the page (PDFium normalises to
                // a CA=1 rgb form) never kills the mark — it is then plain geometry + colour.
                var gs = PdfLowLevel.NewExtGState(_doc, Math.Min(1, m.Opacity), "Multiply");
                g.Append(PdfLowLevel.AddResource(_doc, resources, "/ExtGState", gs, "PeldevioGS")).Append(" gs ");
                g.Append(PdfLowLevel.ColorOp(m.Color, false)).Append(' ');
                // Every rect is added to one path and filled once, so overlapping bands are
                // painted a single time.
                foreach (var r in m.Rects)
                {
                    var u = geometry.ToUserSpace(r);
                    g.Append($"{PdfLowLevel.F(u.Left)} {PdfLowLevel.F(u.Bottom)} {PdfLowLevel.F(u.Width)} {PdfLowLevel.F(u.Height)} re ");
                }
                g.Append("f ");
            }
            else
            {
                if (m.Opacity < 0.999)
                {
                    var gs = PdfLowLevel.NewExtGState(_doc, m.Opacity);
                    g.Append(PdfLowLevel.AddResource(_doc, resources, "/ExtGState", gs, "PeldevioGS")).Append(" gs ");
                }
                g.Append(PdfLowLevel.ColorOp(m.Color, true)).Append(' ');
                foreach (var r in m.Rects)
                {
                    var u = geometry.ToUserSpace(r);
                    // Line width scales with the text height but never drops below 0.6 pt. For a
                    // rect 14 pt high, the width is 1 pt.
                    var w = Math.Max(0.6, u.Height / 14);
                    // An underline sits at 12 % of the rect height and any other kind at 48 %. For
                    // a rect 14 pt high, the underline lies 1.68 pt above the bottom.
                    var y = m.Kind == MarkupKind.Underline ? u.Bottom + u.Height * 0.12 : u.Bottom + u.Height * 0.48;
                    g.Append($"{PdfLowLevel.F(w)} w {PdfLowLevel.F(u.Left)} {PdfLowLevel.F(y)} m {PdfLowLevel.F(u.Right)} {PdfLowLevel.F(y)} l S ");
                }
            }
            g.Append('Q');
            return g.ToString();
        }

        /// <summary>
        /// Writes a text-markup annotation whose /Rect is the union of all marked rects in user
        /// space, together with its QuadPoints and its own appearance stream.
        /// </summary>
        private void AddMarkupAnnotation(Placed p, MarkupObject m)
        {
            var geometry = p.Entry.Geometry;
            var boxes = m.Rects.Select(geometry.ToUserSpace).ToList();
            // Markup without rects produces no annotation at all.
            if (boxes.Count == 0) return;
            var rect = new PdfBox(boxes.Min(b => b.Left), boxes.Min(b => b.Bottom), boxes.Max(b => b.Right), boxes.Max(b => b.Top));
            var subtype = m.Kind switch { MarkupKind.Underline => "/Underline", MarkupKind.StrikeOut => "/StrikeOut", _ => "/Highlight" };
            var a = NewAnnotation(p, subtype, rect);
            a.Elements["/C"] = PdfLowLevel.ColorArray(_doc, m.Color);
            a.Elements["/Contents"] = PdfLowLevel.Str(m.MarkedText);
            a.Elements["/T"] = PdfLowLevel.Str(Environment.UserName);
            // QuadPoints: TL, TR, BL, BR per rect in user space
            var quads = new PdfSharp.Pdf.PdfArray(_doc);
            foreach (var b in boxes)
                foreach (var (x, y) in new[] { (b.Left, b.Top), (b.Right, b.Top), (b.Left, b.Bottom), (b.Right, b.Bottom) })
                {
                    quads.Elements.Add(new PdfSharp.Pdf.PdfReal(Math.Round(x, 2)));
                    quads.Elements.Add(new PdfSharp.Pdf.PdfReal(Math.Round(y, 2)));
                }
            a.Elements["/QuadPoints"] = quads;
            // Appearance stream, so viewers that do not generate one still show the markup.
            var res = new PdfSharp.Pdf.PdfDictionary(_doc);
            var content = MarkupContent(p, m, res);
            var form = PdfLowLevel.NewStream(_doc, System.Text.Encoding.ASCII.GetBytes(content));
            form.Elements["/Type"] = new PdfSharp.Pdf.PdfName("/XObject");
            form.Elements["/Subtype"] = new PdfSharp.Pdf.PdfName("/Form");
            // /BBox equals /Rect and the form has no /Matrix, so the user-space coordinates
            // written by MarkupContent land directly inside the annotation rectangle.
            form.Elements["/BBox"] = PdfLowLevel.RectArray(_doc, rect);
            form.Elements["/Resources"] = res;
            var ap = new PdfSharp.Pdf.PdfDictionary(_doc);
            ap.Elements["/N"] = form.Reference;
            a.Elements["/AP"] = ap;
        }

        /// <summary>Document properties onto /Info: the values come from the session properties.</summary>
        private void ApplyInfo()
        {
            var info = _doc.Info;
            var props = s.Properties;
            // Title, author, subject and keywords are replaced only when the session marks its
            // properties as changed. Otherwise the source's values stay.
            if (props.Changed)
            {
                info.Title = props.Title;
                info.Author = props.Author;
                info.Subject = props.Subject;
                info.Keywords = props.Keywords;
            }
            // The modification date is set on every save.
            info.ModificationDate = DateTime.Now;
            // An existing creator is preserved; only an empty one is filled in.
            if (string.IsNullOrEmpty(info.Creator)) info.Creator = "SymeVel";
        }

        private void ApplySecurity()
        {
            // Save options override the session's security, and null from both leaves security as
            // opened. A flatten or signature reopens the output, so Write applies it after those.
            if (o.Flatten || o.Signature is not null) return;
            var sec = o.Security ?? s.Security;
            SessionWriter.ApplySecurity(_doc, sec);
        }
    }
}
