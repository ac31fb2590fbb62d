using System.Runtime.InteropServices;
using System.Text;
using SymeVel.Core.Model;

namespace SymeVel.Core.Pdfium;

/// <summary>
/// One loaded PDF document.
/// <para>
/// PDFium is single‑threaded: every native call through this class happens inside the
/// shared lock, and the page/textpage handle caches are only touched there. The class is
/// effectively thread‑safe, just not free of contention.
/// </para>
/// </summary>
public sealed class PdfiumDocument : IDisposable
{
    /// <summary>
    /// _data must outlive _doc and _formInfo must outlive _form; Dispose frees them in that order.
    /// </summary>
    private IntPtr _doc, _form, _formInfo, _data;
    private readonly Dictionary<int, IntPtr> _pages = new();
    // Recency order for the page cache; most recent at the front.
    private readonly LinkedList<int> _pageLru = new();
    private const int MaxCachedPages = 10;
    // Read-only bit of the form field flags.
    private const int FieldFlagReadOnly = 1;
    /// <summary>
    /// Text pages exist only for pages that are cached, and they are closed together with those
    /// pages.
    /// </summary>
    private readonly Dictionary<int, IntPtr> _textPages = new();
    private readonly Dictionary<int, PageGeometry> _geometry = new();

    /// <summary>
    /// When on, widgets of editable, writable form fields are hidden on every page that
    /// is loaded.
    /// </summary>
    public bool HideEditableWidgets { get; init; } = true;
    // (page, annot) pairs this instance set the Hidden bit on. Reported flags are
    // adjusted for those widgets only, so a bit that was already set before we
    // touched the widget still reads as hidden afterwards.
    private readonly HashSet<(int Page, int Annot)> _hiddenByUs = new();

    private PdfiumDocument() { }

    public int PageCount { get; private set; }
    public int FileVersion { get; private set; }
    public bool IsEncrypted { get; private set; }
    /// <summary>The /P permission bits; all permissions set when the file is unprotected or opened with its owner password.</summary>
    public uint Permissions { get; private set; }
    public bool HasXfaForm { get; private set; }
    public bool HasAcroForm { get; private set; }

    public static unsafe PdfiumDocument Load(byte[] bytes, string? password = null, bool hideEditableWidgets = true)
    {
        // Initialization happens before the lock is taken.
        PdfiumLibrary.EnsureInitialized();
        lock (PdfiumLibrary.Sync)
        {
            var doc = new PdfiumDocument { HideEditableWidgets = hideEditableWidgets };
            // PDFium may keep reading the buffer, so it has to stay reachable until the
            // document is closed. An unmanaged copy avoids pinning a managed array.
            doc._data = Marshal.AllocHGlobal(bytes.Length);
            Marshal.Copy(bytes, 0, doc._data, bytes.Length);
            doc._doc = PdfiumNative.FPDF_LoadMemDocument64(doc._data, (nuint)bytes.Length,
                string.IsNullOrEmpty(password) ? null : password);
            if (doc._doc == IntPtr.Zero)
            {
                // The error code is read straight after the failed load so that no other PDFium
                // call runs in between. Only code 4 becomes a password exception; every other
                // value gets a load message.
                var error = (int)PdfiumNative.FPDF_GetLastError().Value;
                // The instance is never returned on this path, so Dispose never runs for it and
                // the copied buffer has to be released here. The form-fill block is not allocated
                // yet at this point, so nothing else needs freeing.
                Marshal.FreeHGlobal(doc._data);
                doc._data = IntPtr.Zero;
                throw error switch
                {
                    2 => new PdfLoadException("Die Datei konnte nicht gelesen werden."),
                    3 => new PdfLoadException("Die Datei ist kein gültiges PDF-Dokument oder beschädigt."),
                    PdfiumNative.FPDF_ERR_PASSWORD => new PdfPasswordException(),
                    PdfiumNative.FPDF_ERR_SECURITY => new PdfLoadException("Das Dokument verwendet eine nicht unterstützte Verschlüsselung."),
                    _ => new PdfLoadException("Das PDF-Dokument konnte nicht geladen werden."),
                };
            }

            doc.PageCount = PdfiumNative.FPDF_GetPageCount(doc._doc);
            if (PdfiumNative.FPDF_GetFileVersion(doc._doc, out var version) != 0)
            {
                doc.FileVersion = version;
            }

            // PDFium reports -1 when there is no security handler.
            doc.IsEncrypted = PdfiumNative.FPDF_GetSecurityHandlerRevision(doc._doc) >= 0;
            doc.Permissions = (uint)PdfiumNative.FPDF_GetDocPermissions(doc._doc).Value;

            var form = PdfiumNative.FPDF_GetFormType(doc._doc);
            doc.HasAcroForm = form == FormType.AcroForm;
            doc.HasXfaForm = form is FormType.XFAFull or FormType.XFAForeground;

            // A zeroed form-fill info block with version 1; no callbacks are installed.
            doc._formInfo = Marshal.AllocHGlobal(512);
            var span = new Span<byte>((void*)doc._formInfo, 512);
            span.Clear();
            // The first int of the block is its version field.
            Marshal.WriteInt32(doc._formInfo, 1);
            // This can return zero, and every form-related path checks _form before use.
            doc._form = PdfiumNative.FPDFDOC_InitFormFillEnvironment(doc._doc, doc._formInfo);

            if (doc._form != IntPtr.Zero)
            {
                // Field highlighting would draw a translucent grey over the glyphs.
                PdfiumNative.FPDF_SetFormFieldHighlightAlpha(doc._form, 0);
            }

            return doc;
        }
    }

    // ------------------------------------------------------------------
    // Pages

    private IntPtr GetPage(int index)
    {
        if (_doc == IntPtr.Zero) throw new ObjectDisposedException(nameof(PdfiumDocument));

        if (_pages.TryGetValue(index, out var page))
        {
            // A linear search, which is acceptable because the list never holds more than
            // MaxCachedPages entries.
            _pageLru.Remove(index);
            _pageLru.AddFirst(index);
            return page;
        }

        page = PdfiumNative.FPDF_LoadPage(_doc, index);
        if (page == IntPtr.Zero)
        {
            throw new PdfLoadException($"Seite {index + 1} konnte nicht geladen werden.");
        }

        if (_form != IntPtr.Zero)
        {
            // Every page loaded here is paired with FORM_OnBeforeClosePage in ClosePage.
            PdfiumNative.FORM_OnAfterLoadPage(page, _form);
            if (HideEditableWidgets)
            {
                // Has to run while the page is bound to the form.
                HideWidgets(page, index);
            }
        }

        _pages[index] = page;
        _pageLru.AddFirst(index);

        // Overruns are closed before returning; the page just added sits at the front
        // and is never the one evicted.
        while (_pageLru.Count > MaxCachedPages)
        {
            // Eviction goes through ClosePage, so the evicted page's text page is closed with it.
            // Geometry stays cached because it holds no handle.
            var victim = _pageLru.Last!.Value;
            _pageLru.RemoveLast();
            ClosePage(victim);
        }

        return page;
    }

    private void ClosePage(int index)
    {
        // The text page is built from the page handle, so it is closed before the page it depends
        // on.
        if (_textPages.Remove(index, out var text)) PdfiumNative.FPDFText_ClosePage(text);
        if (_pages.Remove(index, out var page))
        {
            // Mirrors FORM_OnAfterLoadPage in GetPage. A form-bound page has to be released from
            // the form before it is closed.
            if (_form != IntPtr.Zero) PdfiumNative.FORM_OnBeforeClosePage(page, _form);
            PdfiumNative.FPDF_ClosePage(page);
        }
    }

    // ------------------------------------------------------------------
    // Widget visibility

    /// <summary>
    /// Sets the hidden flag on every editable, writable widget of a freshly loaded,
    /// form-bound page that is not hidden already, and remembers each pair it changed.
    /// </summary>
    private void HideWidgets(IntPtr page, int pageIndex)
    {
        var count = PdfiumNative.FPDFPage_GetAnnotCount(page);
        for (var i = 0; i < count; i++)
        {
            var annot = PdfiumNative.FPDFPage_GetAnnot(page, i);
            if (annot == IntPtr.Zero) continue;
            try
            {
                if (PdfiumNative.FPDFAnnot_GetSubtype(annot) != AnnotationKind.Widget) continue;
                if (!FormFieldInfo.IsEditableKind((FormFieldKind)PdfiumNative.FPDFAnnot_GetFormFieldType(_form, annot))) continue;
                if ((PdfiumNative.FPDFAnnot_GetFormFieldFlags(_form, annot) & FieldFlagReadOnly) != 0) continue;
                var flags = PdfiumNative.FPDFAnnot_GetFlags(annot);
                if ((flags & AnnotationFlag.Hidden) != 0) continue; // never hide a widget the file meant to be hidden
                PdfiumNative.FPDFAnnot_SetFlags(annot, flags | AnnotationFlag.Hidden);
                // The pair is keyed by annotation index, so it stays meaningful only while the
                // page's annotation order is unchanged.
                _hiddenByUs.Add((pageIndex, i));
            }
            finally
            {
                // The finally block also runs on every continue above, so each annotation handle
                // is closed exactly once.
                PdfiumNative.FPDFPage_CloseAnnot(annot);
            }
        }
    }

    // ------------------------------------------------------------------
    // Geometry

    /// <summary>
    /// Coordinate description of a page: its bounding box in user space and its rotation
    /// in degrees. Falls back to the page size when no bounding box is available, and to
    /// US Letter when the box is degenerate.
    /// </summary>
    public PageGeometry GetGeometry(int index)
    {
        lock (PdfiumLibrary.Sync)
        {
            // Geometry is cached per index and survives page eviction, so later calls skip loading
            // the page.
            if (_geometry.TryGetValue(index, out var cached)) return cached;
            var page = GetPage(index);

            PdfBox box;
            if (PdfiumNative.FPDF_GetPageBoundingBox(page, out var rect) != 0)
            {
                box = new PdfBox(rect.left, rect.bottom, rect.right, rect.top).Normalize();
            }
            else
            {
                box = new PdfBox(0, 0, PdfiumNative.FPDF_GetPageWidthF(page), PdfiumNative.FPDF_GetPageHeightF(page));
            }

            // A box narrower or shorter than one unit is treated as unusable and replaced by a 612
            // × 792 page.
            if (box.Width < 1 || box.Height < 1) box = new PdfBox(0, 0, 612, 792);

            // PDFium reports rotation in quarter turns, so a value of 3 becomes 270 degrees.
            var rotation = PdfiumNative.FPDFPage_GetRotation(page) * 90;
            var geometry = new PageGeometry(box, rotation);
            _geometry[index] = geometry;
            return geometry;
        }
    }

    // ------------------------------------------------------------------
    // Rendering

    /// <summary>
    /// Renders a page into a top‑down BGRA bitmap.
    /// </summary>
    /// <param name="fullWidth">Width of the <em>whole</em> rendered page.</param>
    /// <param name="fullHeight">Height of the whole rendered page.</param>
    /// <param name="extraRotation">View rotation in degrees.</param>
    /// <param name="region">
    /// Pixel rectangle to materialise inside the full-page frame. <c>null</c>
    /// renders the whole page.
    /// </param>
    public RenderedImage Render(int index, int fullWidth, int fullHeight, int extraRotation,
        PixelRect? region = null, bool drawForms = true, bool printing = false,
        CancellationToken cancel = default)
    {
        // A viewport scrolled past the document produces an empty intersection; clamp rather
        // than hand PDFium a zero- or negative-sized bitmap.
        var sub = region ?? new PixelRect(0, 0, fullWidth, fullHeight);
        // Example: a region of width 0 yields a 1-pixel-wide bitmap.
        var w = Math.Max(1, sub.Width);
        var h = Math.Max(1, sub.Height);
        var stride = w * 4;
        // Allocated on the pinned heap, and the bitmap wraps this memory directly, so PDFium
        // writes straight into the array that is returned. The size is four bytes per pixel with
        // no row padding.
        var pixels = GC.AllocateUninitializedArray<byte>(stride * h, pinned: true);

        lock (PdfiumLibrary.Sync)
        {
            // A cancellation here throws before any native call runs.
            cancel.ThrowIfCancellationRequested();
            var page = GetPage(index);
            unsafe
            {
                fixed (byte* ptr = pixels)
                {
                    var bitmap = PdfiumNative.FPDFBitmap_CreateEx(w, h, PdfiumNative.FPDFBitmap_BGRA, (IntPtr)ptr, stride);
                    if (bitmap == IntPtr.Zero)
                    {
                        throw new OutOfMemoryException("Seitenbild konnte nicht erzeugt werden.");
                    }
                    try
                    {
                        // The array was allocated uninitialized, so every pixel is filled with
                        // opaque white before the page is drawn over it. The quarter-turn
                        // normalisation below maps -90 to 3 and 450 to 1. Values that are not
                        // multiples of 90 truncate toward zero, so 100 gives 1 and -100 gives 3.
                        PdfiumNative.FPDFBitmap_FillRect(bitmap, 0, 0, w, h, 0xFFFFFFFF);

                        // View rotation in quarter turns, normalised to 0‑3.
                        var rotation = (extraRotation / 90 % 4 + 4) % 4;
                        var render =
                            RenderFlag.Annotations | (printing ? RenderFlag.Printing : 0);

                        // The region is selected by shifting the render origin.
                        PdfiumNative.FPDF_RenderPageBitmap(bitmap, page, -sub.X, -sub.Y,
                            fullWidth, fullHeight, rotation, render);

                        // Form fields are drawn in a separate pass on top of the page.
                        if (drawForms && _form != IntPtr.Zero)
                        {
                            // This pass uses the same negative offset and full size as the page
                            // pass, so both layers line up. With sub at (200, 300), full-page
                            // pixel (200, 300) lands at bitmap pixel (0, 0).
                            PdfiumNative.FPDF_FFLDraw(_form, bitmap, page, -sub.X, -sub.Y,
                                fullWidth, fullHeight, rotation, render);
                        }
                    }
                    finally
                    {
                        PdfiumNative.FPDFBitmap_Destroy(bitmap);
                    }
                }
            }
        }

        // Width and height are the clamped values, so an empty region still returns a 1×1 white
        // image.
        return new RenderedImage { Width = w, Height = h, Stride = stride, Pixels = pixels };
    }

    // ------------------------------------------------------------------
    // Forms

    /// <summary>
    /// Every widget annotation on a page that belongs to a named form field.
    /// </summary>
    public List<FormFieldInfo> GetWidgets(int index)
    {
        var result = new List<FormFieldInfo>();
        if (_form == IntPtr.Zero) return result;

        lock (PdfiumLibrary.Sync)
        {
            var page = GetPage(index);
            var count = PdfiumNative.FPDFPage_GetAnnotCount(page);
            for (var i = 0; i < count; i++)
            {
                var annot = PdfiumNative.FPDFPage_GetAnnot(page, i);
                if (annot == IntPtr.Zero) continue;
                try
                {
                    if (PdfiumNative.FPDFAnnot_GetSubtype(annot) != AnnotationKind.Widget) continue;
                    var info = ReadWidget(annot, index, i);
                    if (info != null) result.Add(info);
                }
                finally
                {
                    PdfiumNative.FPDFPage_CloseAnnot(annot);
                }
            }
        }

        return result;
    }

    private FormFieldInfo? ReadWidget(IntPtr annot, int pageIndex, int annotIndex)
    {
        var kind = (FormFieldKind)PdfiumNative.FPDFAnnot_GetFormFieldType(_form, annot);

        var name = ReadUtf16((buffer, length) => PdfiumNative.FPDFAnnot_GetFormFieldName(_form, annot, buffer, length));
        // Widgets without a field name are left out of the result.
        if (string.IsNullOrEmpty(name)) return null;

        PdfiumNative.FPDFAnnot_GetRect(annot, out var rect);
        var info = new FormFieldInfo
        {
            PageIndex = pageIndex,
            AnnotIndex = annotIndex,
            FullName = name,
            Kind = kind,
            FieldFlags = PdfiumNative.FPDFAnnot_GetFormFieldFlags(_form, annot),
            // Reported flags are adjusted for widgets this instance hid on load,
            // so the Hidden bit only shows where a file really had it.
            AnnotFlags = _hiddenByUs.Contains((pageIndex, annotIndex))
                ? PdfiumNative.FPDFAnnot_GetFlags(annot) & ~AnnotationFlag.Hidden
                : PdfiumNative.FPDFAnnot_GetFlags(annot),
            Rect = new PdfBox(rect.left, rect.bottom, rect.right, rect.top).Normalize(),
            AlternateName = ReadUtf16((buffer, length) => PdfiumNative.FPDFAnnot_GetFormFieldAlternateName(_form, annot, buffer, length)),
            Value = ReadUtf16((buffer, length) => PdfiumNative.FPDFAnnot_GetFormFieldValue(_form, annot, buffer, length)),
            ExportValue = ReadUtf16((buffer, length) => PdfiumNative.FPDFAnnot_GetFormFieldExportValue(_form, annot, buffer, length)),
            IsChecked = kind is FormFieldKind.CheckBox or FormFieldKind.RadioButton &&
                        PdfiumNative.FPDFAnnot_IsChecked(_form, annot) != 0,
            ControlIndex = PdfiumNative.FPDFAnnot_GetFormControlIndex(_form, annot),
            ControlCount = PdfiumNative.FPDFAnnot_GetFormControlCount(_form, annot),
            DefaultAppearance = ReadUtf16((buffer, length) => PdfiumNative.FPDFAnnot_GetStringValue(annot, "DA", buffer, length)),
        };

        if (PdfiumNative.FPDFAnnot_GetFontSize(_form, annot, out var fontSize) != 0) info.FontSize = fontSize;
        if (kind == FormFieldKind.Text)
        {
            info.FormatScript = ReadUtf16((buffer, length) =>
                PdfiumNative.FPDFAnnot_GetFormAdditionalActionJavaScript(
                    _form, annot, AdditionalActionType.Format, buffer, length));
        }
        // Packed as 0xRRGGBB; r = 255, g = 128, b = 0 gives 0xFF8000.
        if (PdfiumNative.FPDFAnnot_GetFontColor(_form, annot, out var r, out var g, out var b) != 0)
            info.TextColor = (r << 16) | (g << 8) | b;
        if (PdfiumNative.FPDFAnnot_GetNumberValue(annot, "Q", out var quadding) != 0)
            info.Alignment = (int)quadding;
        if (PdfiumNative.FPDFAnnot_GetNumberValue(annot, "MaxLen", out var maxLen) != 0)
            info.MaxLength = (int)maxLen;

        if (kind is FormFieldKind.ComboBox or FormFieldKind.ListBox)
        {
            var options = PdfiumNative.FPDFAnnot_GetOptionCount(_form, annot);
            for (var i = 0; i < options; i++)
            {
                // Each lambda gets its own copy of the index.
                var option = i;
                var label = ReadUtf16((buffer, length) => PdfiumNative.FPDFAnnot_GetOptionLabel(_form, annot, option, buffer, length));
                info.Options.Add(new ChoiceOption(label, PdfiumNative.FPDFAnnot_IsOptionSelected(_form, annot, i) != 0));
            }
        }

        return info;
    }

    // ------------------------------------------------------------------
    // Text

    private IntPtr GetTextPage(int index)
    {
        if (_textPages.TryGetValue(index, out var text)) return text;
        text = PdfiumNative.FPDFText_LoadPage(GetPage(index));
        // A failed load is not cached, so the next call tries again.
        if (text != IntPtr.Zero) _textPages[index] = text;
        return text;
    }

    /// <summary>Characters and their boxes, one box per character index, in page coordinates.</summary>
    public PageText GetText(int index)
    {
        lock (PdfiumLibrary.Sync)
        {
            var geometry = GetGeometry(index);
            var text = GetTextPage(index);
            if (text == IntPtr.Zero) return PageText.Empty;

            var count = PdfiumNative.FPDFText_CountChars(text);
            // A negative count gives empty arrays, and the loop below does not run.
            var chars = new char[Math.Max(0, count)];
            var boxes = new RectD[Math.Max(0, count)];
            var sizes = new float[Math.Max(0, count)];

            for (var i = 0; i < count; i++)
            {
                var codepoint = PdfiumNative.FPDFText_GetUnicode(text, i);
                // Zero and anything outside the single-char range become a space. This keeps
                // exactly one char per index, so chars, boxes and sizes stay aligned; for example,
                // an emoji becomes ' '.
                chars[i] = codepoint is > 0 and < 0xFFFF ? (char)codepoint : ' ';
                if (codepoint == 0xFFFE || codepoint == 0x02)
                {
                    // Soft / breaking hyphen.
                    chars[i] = '-';
                }

                // When no loose box is reported, the entry keeps its default value.
                if (PdfiumNative.FPDFText_GetLooseCharBox(text, i, out var loose) != 0)
                {
                    boxes[i] = geometry.ToPageSpace(new PdfBox(loose.left, loose.bottom, loose.right, loose.top));
                }

                sizes[i] = (float)PdfiumNative.FPDFText_GetFontSize(text, i);
            }

            return new PageText(new string(chars), boxes, sizes);
        }
    }

    /// <summary>
    /// Authored appearance of one character: font, size, weight, posture and colour.
    /// </summary>
    public CharStyle GetCharStyle(int pageIndex, int charIndex)
    {
        lock (PdfiumLibrary.Sync)
        {
            var text = GetTextPage(pageIndex);
            var style = new CharStyle();
            // A missing text page or a negative index returns a default style rather than
            // throwing.
            if (text == IntPtr.Zero || charIndex < 0) return style;

            var flags = 0;
            // ReadUtf8 invokes the call twice, so flags holds the value from the second call.
            var family = ReadUtf8((buffer, length) => PdfiumNative.FPDFText_GetFontInfo(text, charIndex, buffer, length, out flags));
            style.FontName = family;
            style.FontSize = PdfiumNative.FPDFText_GetFontSize(text, charIndex);
            style.Weight = PdfiumNative.FPDFText_GetFontWeight(text, charIndex);
            // PDF font descriptor flag bits: 64 is italic, 2 is serif and 1 is fixed pitch.
            style.Italic = (flags & 64) != 0;
            style.Serif = (flags & 2) != 0;
            style.FixedPitch = (flags & 1) != 0;

            if (PdfiumNative.FPDFText_GetFillColor(text, charIndex, out var r, out var g, out var b, out _) != 0)
                style.Color = (r << 16) | (g << 8) | b;

            return style;
        }
    }

    // ------------------------------------------------------------------
    // Outline, metadata, signatures

    public List<OutlineItem> GetOutline()
    {
        lock (PdfiumLibrary.Sync)
        {
            var result = new List<OutlineItem>();
            var visited = new HashSet<IntPtr>();
            ReadOutline(IntPtr.Zero, result, visited, 0);
            return result;
        }
    }

    private void ReadOutline(IntPtr parent, List<OutlineItem> target, HashSet<IntPtr> visited, int depth)
    {
        // Three limits keep a malformed outline finite: nesting deeper than 32 levels, a bookmark
        // seen before (which stops its sibling chain), and more than 10,000 siblings under one
        // parent.
        if (depth > 32) return;
        var bookmark = PdfiumNative.FPDFBookmark_GetFirstChild(_doc, parent);
        var emitted = 0;
        while (bookmark != IntPtr.Zero && visited.Add(bookmark) && emitted++ < 10_000)
        {
            // Copied so the lambda does not capture the variable that is reassigned at the end of
            // the loop.
            var current = bookmark;
            var title = ReadUtf16((buffer, length) => PdfiumNative.FPDFBookmark_GetTitle(current, buffer, length));
            // Falls back to the destination of the bookmark's action when it has no direct one.
            var dest = PdfiumNative.FPDFBookmark_GetDest(_doc, bookmark);
            if (dest == IntPtr.Zero)
            {
                var action = PdfiumNative.FPDFBookmark_GetAction(bookmark);
                if (action != IntPtr.Zero) dest = PdfiumNative.FPDFAction_GetDest(_doc, action);
            }

            // -1 marks a bookmark that leads to no page.
            var pageIndex = dest != IntPtr.Zero ? PdfiumNative.FPDFDest_GetDestPageIndex(_doc, dest) : -1;
            double? y = null;
            // Y is only reported when the destination actually specifies it.
            if (dest != IntPtr.Zero && PdfiumNative.FPDFDest_GetLocationInPage(dest, out _, out var hasY, out _, out _, out var destY, out _) != 0 && hasY != 0)
            {
                y = destY;
            }

            var item = new OutlineItem(title.Trim(), pageIndex, y);
            target.Add(item);
            ReadOutline(bookmark, item.Children, visited, depth + 1);
            bookmark = PdfiumNative.FPDFBookmark_GetNextSibling(_doc, bookmark);
        }
    }

    public string? GetMetaText(string tag)
    {
        lock (PdfiumLibrary.Sync)
        {
            // ReadUtf16 never returns null, so a missing or empty entry comes back as an empty
            // string.
            return ReadUtf16((buffer, length) => PdfiumNative.FPDF_GetMetaText(_doc, tag, buffer, length));
        }
    }

    public List<RawSignature> GetSignatures()
    {
        var result = new List<RawSignature>();
        lock (PdfiumLibrary.Sync)
        {
            var count = PdfiumNative.FPDF_GetSignatureCount(_doc);
            for (var i = 0; i < count; i++)
            {
                var sig = PdfiumNative.FPDF_GetSignatureObject(_doc, i);
                if (sig == IntPtr.Zero) continue;

                var contents = ReadBytes((buffer, length) => PdfiumNative.FPDFSignatureObj_GetContents(sig, buffer, length));
                // Contents that are empty or all zero are skipped.
                if (contents.Length == 0 || contents.All(x => x == 0)) continue; // empty signature placeholder
                // The first call passes no buffer and only returns the number of entries.
                var rangeCount = (int)PdfiumNative.FPDFSignatureObj_GetByteRange(sig, IntPtr.Zero, new CULong(0)).Value;
                var range = new int[rangeCount];
                if (rangeCount > 0)
                {
                    // PDFium writes the byte range as an array of 32-bit ints.
                    var handle = GCHandle.Alloc(range, GCHandleType.Pinned);
                    try
                    {
                        PdfiumNative.FPDFSignatureObj_GetByteRange(sig, handle.AddrOfPinnedObject(), new CULong((uint)rangeCount));
                    }
                    finally
                    {
                        handle.Free();
                    }
                }

                result.Add(new RawSignature
                {
                    Contents = contents,
                    ByteRange = range,
                    SubFilter = ReadUtf8((buffer, length) => PdfiumNative.FPDFSignatureObj_GetSubFilter(sig, buffer, length)),
                    Reason = ReadUtf16((buffer, length) => PdfiumNative.FPDFSignatureObj_GetReason(sig, buffer, length)),
                    Time = ReadUtf8((buffer, length) => PdfiumNative.FPDFSignatureObj_GetTime(sig, buffer, length)),
                });
            }
        }
        return result;
    }

    // ------------------------------------------------------------------
    // Save

    /// <summary>
    /// Serializes the document as a full, non-incremental copy.
    /// </summary>
    public byte[] SaveCopy(bool removeSecurity = false)
    {
        lock (PdfiumLibrary.Sync)
        {
            // Widgets hidden only for display get their file flags back while the copy is written.
            SetHiddenByUs(false);
            try
            {
                return SaveInternal(_doc, removeSecurity);
            }
            finally
            {
                SetHiddenByUs(true);
            }
        }
    }

    private void SetHiddenByUs(bool hidden)
    {
        // Grouped by page so that each page is fetched once per pass.
        foreach (var group in _hiddenByUs.GroupBy(p => p.Page).ToList())
        {
            var page = GetPage(group.Key);
            foreach (var (_, annotIndex) in group)
            {
                var annot = PdfiumNative.FPDFPage_GetAnnot(page, annotIndex);
                if (annot == IntPtr.Zero) continue;
                try
                {
                    var flags = PdfiumNative.FPDFAnnot_GetFlags(annot);
                    PdfiumNative.FPDFAnnot_SetFlags(annot,
                        hidden ? flags | AnnotationFlag.Hidden : flags & ~AnnotationFlag.Hidden);
                }
                finally
                {
                    PdfiumNative.FPDFPage_CloseAnnot(annot);
                }
            }
        }
    }

    private static byte[] SaveInternal(IntPtr doc, bool removeSecurity)
    {
        using var ms = new System.IO.MemoryStream();
        // Returning 1 reports success to PDFium, and an empty block is accepted without writing
        // anything.
        WriteBlockCallback write = (_, data, size) =>
        {
            var length = (int)size.Value;
            if (length <= 0) return 1;
            var managed = new byte[length];
            Marshal.Copy(data, managed, 0, length);
            ms.Write(managed, 0, length);
            return 1;
        };

        var fileWrite = new FPDF_FILEWRITE
        {
            version = 1,
            WriteBlock = Marshal.GetFunctionPointerForDelegate(write),
        };

        var ok = PdfiumNative.FPDF_SaveAsCopy(doc, ref fileWrite,
            removeSecurity ? PdfiumNative.FPDF_REMOVE_SECURITY : PdfiumNative.FPDF_NO_INCREMENTAL) != 0;
        // Keeps the write delegate reachable until FPDF_SaveAsCopy has returned. PDFium only holds
        // a raw function pointer to it, which does not keep the delegate alive, so without this
        // the delegate could be collected during the save.
        GC.KeepAlive(write);
        if (!ok) throw new System.IO.IOException("PDFium konnte das Dokument nicht schreiben.");
        return ms.ToArray();
    }

    /// <summary>
    /// Loads a copy, burns every annotation appearance into each page's content and
    /// saves the result without security.
    /// </summary>
    public static byte[] Flatten(byte[] pdf, string? password = null)
    {
        // Widgets stay as the file has them, so their real appearance is what gets burned in.
        using var document = Load(pdf, password, hideEditableWidgets: false);
        lock (PdfiumLibrary.Sync)
        {
            for (var i = 0; i < document.PageCount; i++)
            {
                var page = PdfiumNative.FPDF_LoadPage(document._doc, i);
                if (page == IntPtr.Zero) continue;
                // Flag 1 selects the print usage of annotations.
                PdfiumNative.FPDFPage_Flatten(page, 1);
                PdfiumNative.FPDF_ClosePage(page);
            }

            document.CloseAllPages();
            // Flattened output is always saved without encryption.
            return SaveInternal(document._doc, removeSecurity: true);
        }
    }

    /// <summary>
    /// Imports every page of <paramref name="documents"/>, in order, into one new document.
    /// </summary>
    public static byte[] Merge(IEnumerable<byte[]> documents)
    {
        PdfiumLibrary.EnsureInitialized();
        var sources = new List<PdfiumDocument>();
        try
        {
            // Load takes the lock itself. Sources are opened without a password, so an encrypted
            // one throws, and the finally block disposes the sources loaded so far.
            foreach (var bytes in documents) sources.Add(Load(bytes, null, hideEditableWidgets: false));

            lock (PdfiumLibrary.Sync)
            {
                var target = PdfiumNative.FPDF_CreateNewDocument();
                try
                {
                    var page = 0;
                    foreach (var source in sources)
                    {
                        // A null range imports all pages at index page, the running total. With
                        // sources of 3 and 5 pages, the second set is inserted at index 3.
                        if (PdfiumNative.FPDF_ImportPagesByIndex(target, source._doc, null, new CULong(0), page) == 0)
                        {
                            throw new System.IO.IOException("Seiten konnten nicht zusammengeführt werden.");
                        }

                        page += source.PageCount;
                    }

                    return SaveInternal(target, false);
                }
                finally
                {
                    // The target is closed whether saving succeeded or threw.
                    PdfiumNative.FPDF_CloseDocument(target);
                }
            }
        }
        finally
        {
            foreach (var source in sources) source.Dispose();
        }
    }

    private void CloseAllPages()
    {
        // Copied to a list because ClosePage removes entries from _pages while the loop runs.
        foreach (var index in _pages.Keys.ToList()) ClosePage(index);
        _pageLru.Clear();
    }

    // ------------------------------------------------------------------
    // Disposal

    public void Dispose()
    {
        lock (PdfiumLibrary.Sync)
        {
            // Disposing a second time returns here without doing anything.
            if (_doc == IntPtr.Zero) return;
            CloseAllPages();
            // Teardown order matters. Pages leave the form first, the form environment exits
            // before the document closes, and the source buffer is freed last because PDFium may
            // read it until the document is closed.
            if (_form != IntPtr.Zero) PdfiumNative.FPDFDOC_ExitFormFillEnvironment(_form);
            _form = IntPtr.Zero;
            PdfiumNative.FPDF_CloseDocument(_doc);
            _doc = IntPtr.Zero;
            if (_formInfo != IntPtr.Zero) Marshal.FreeHGlobal(_formInfo);
            _formInfo = IntPtr.Zero;
            if (_data != IntPtr.Zero) Marshal.FreeHGlobal(_data);
            _data = IntPtr.Zero;
        }
    }

    // ------------------------------------------------------------------
    // String helpers

    private delegate CULong BufferCall(IntPtr buffer, CULong length);

    private static byte[] ReadBytes(BufferCall call)
    {
        // The first call passes no buffer and gets back the required size in bytes.
        var needed = (int)call(IntPtr.Zero, new CULong(0)).Value;
        if (needed <= 0) return System.Array.Empty<byte>();
        var buffer = Marshal.AllocHGlobal(needed);
        try
        {
            var written = (int)call(buffer, new CULong((uint)needed)).Value;
            // If the second call reports a different length, only the smaller of the two sizes is
            // copied.
            var managed = new byte[Math.Min(needed, written)];
            Marshal.Copy(buffer, managed, 0, managed.Length);
            return managed;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    private static string ReadUtf16(BufferCall call)
    {
        var bytes = ReadBytes(call);
        // Fewer than two bytes cannot hold a UTF-16 char, and a bare terminator gives "".
        if (bytes.Length < 2) return "";
        return Encoding.Unicode.GetString(bytes).TrimEnd('\0');
    }

    private static string ReadUtf8(BufferCall call)
    {
        var bytes = ReadBytes(call);
        return Encoding.UTF8.GetString(bytes).TrimEnd('\0');
    }
}
