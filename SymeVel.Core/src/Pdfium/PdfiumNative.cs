/*
 * Declares the P/Invoke surface of the native pdfium library, with the constants and structs its
 * calls take: document load and save, page rendering, form fields and widget annotations, text
 * extraction, bookmarks and signatures. FPDF_InitLibrary must run before any other call and
 * FPDF_DestroyLibrary after the last. Handles are nint values that the caller owns and must
 * release with the matching close or destroy call, children before their page and document. Calls
 * returning CULong with a buffer follow pdfium's two-step protocol: call with a zero buffer to
 * learn the byte count, allocate it, then call again.
 */
using System.Runtime.InteropServices;

namespace SymeVel.Core.Pdfium;

/// P/Invoke-Deklarationen gegen die gebündelte pdfium.
internal static class PdfiumNative
{
    /// <summary>
    /// The runtime's native library probing resolves this name, so the bundled binary must be
    /// findable as pdfium, libpdfium.so or libpdfium.dylib.
    /// </summary>
    private const string Lib = "pdfium";

    /// <summary>
    /// Render flags for FPDF_RenderPageBitmap and FPDF_FFLDraw, OR-ed together; FPDF_PRINTING
    /// renders as for print output.
    /// </summary>
    public const int FPDF_ANNOT = 0x01;
    public const int FPDF_LCD_TEXT = 0x02;
    public const int FPDF_PRINTING = 0x0800;
    /// <summary>
    /// Format code for 4 bytes per pixel in B, G, R, A order.
    /// </summary>
    public const int FPDFBitmap_BGRA = 4;

    public const int FPDF_ANNOT_WIDGET = 20;

    // FPDF_ANNOT_FLAG_*
    public const int FPDF_ANNOT_FLAG_HIDDEN = 0x02;
    /// <summary>
    /// Annotation flag bits. To hide a widget, OR a bit into the GetFlags result and write the
    /// whole value back, since SetFlags replaces all flags.
    /// </summary>
    public const int FPDF_ANNOT_FLAG_NOVIEW = 0x20;

    public const uint FPDF_INCREMENTAL = 1;
    public const uint FPDF_NO_INCREMENTAL = 2;
    public const uint FPDF_REMOVE_SECURITY = 3;

    public const int FPDF_ANNOT_AACTION_FORMAT = 13;

    /// <summary>
    /// Codes from FPDF_GetLastError after a failed load: a wrong or missing password versus an
    /// unsupported security handler.
    /// </summary>
    public const int FPDF_ERR_PASSWORD = 4;
    public const int FPDF_ERR_SECURITY = 5;

    [DllImport(Lib, EntryPoint = "FPDF_InitLibrary")]
    public static extern void FPDF_InitLibrary();

    [DllImport(Lib, EntryPoint = "FPDF_DestroyLibrary")]
    public static extern void FPDF_DestroyLibrary();

    /// <summary>
    /// This value only means something right after a failed call. It is CULong because C unsigned
    /// long is 32-bit on Windows and 64-bit on most 64-bit Unix systems.
    /// </summary>
    [DllImport(Lib, EntryPoint = "FPDF_GetLastError")]
    public static extern CULong FPDF_GetLastError();

    /// <summary>
    /// Returns 0 on failure. pdfium keeps reading from data while the document is open, so the
    /// buffer must stay pinned and alive until FPDF_CloseDocument; the password goes over as UTF-8.
    /// </summary>
    [DllImport(Lib, EntryPoint = "FPDF_LoadMemDocument64")]
    public static extern nint FPDF_LoadMemDocument64(nint data, nuint size, [MarshalAs(UnmanagedType.LPUTF8Str)] string password);

    [DllImport(Lib, EntryPoint = "FPDF_CreateNewDocument")]
    public static extern nint FPDF_CreateNewDocument();

    [DllImport(Lib, EntryPoint = "FPDF_CloseDocument")]
    public static extern void FPDF_CloseDocument(nint doc);

    [DllImport(Lib, EntryPoint = "FPDF_GetPageCount")]
    public static extern int FPDF_GetPageCount(nint doc);

    [DllImport(Lib, EntryPoint = "FPDF_GetPageSizeByIndexF")]
    public static extern int FPDF_GetPageSizeByIndexF(nint doc, int index, out FS_SIZEF size);

    [DllImport(Lib, EntryPoint = "FPDF_GetFileVersion")]
    public static extern int FPDF_GetFileVersion(nint doc, out int version);

    [DllImport(Lib, EntryPoint = "FPDF_GetDocPermissions")]
    public static extern CULong FPDF_GetDocPermissions(nint doc);

    [DllImport(Lib, EntryPoint = "FPDF_GetSecurityHandlerRevision")]
    public static extern int FPDF_GetSecurityHandlerRevision(nint doc);

    /// <summary>
    /// Tag is an Info key such as Title. The text arrives as UTF-16LE with a two-byte terminator,
    /// and the return value is that byte count.
    /// </summary>
    [DllImport(Lib, EntryPoint = "FPDF_GetMetaText")]
    public static extern CULong FPDF_GetMetaText(nint doc, [MarshalAs(UnmanagedType.LPStr)] string tag, nint buffer, CULong buflen);

    [DllImport(Lib, EntryPoint = "FPDF_GetFormType")]
    public static extern int FPDF_GetFormType(nint doc);

    /// <summary>
    /// Streams the file through fileWrite.WriteBlock, possibly over many calls. The delegate behind
    /// that pointer must stay referenced until this returns, or the GC may collect it mid-save.
    /// </summary>
    [DllImport(Lib, EntryPoint = "FPDF_SaveAsCopy")]
    public static extern int FPDF_SaveAsCopy(nint doc, ref FPDF_FILEWRITE fileWrite, uint flags);

    /// <summary>
    /// Copies the listed src pages into dest, inserting them before position index; a null indices
    /// array imports every page. Nonzero means success.
    /// </summary>
    [DllImport(Lib, EntryPoint = "FPDF_ImportPagesByIndex")]
    public static extern int FPDF_ImportPagesByIndex(nint dest, nint src, int[] indices, CULong length, int index);

    [DllImport(Lib, EntryPoint = "FPDF_LoadPage")]
    public static extern nint FPDF_LoadPage(nint doc, int index);

    [DllImport(Lib, EntryPoint = "FPDF_ClosePage")]
    public static extern void FPDF_ClosePage(nint page);

    [DllImport(Lib, EntryPoint = "FPDF_GetPageWidthF")]
    public static extern float FPDF_GetPageWidthF(nint page);

    [DllImport(Lib, EntryPoint = "FPDF_GetPageHeightF")]
    public static extern float FPDF_GetPageHeightF(nint page);

    [DllImport(Lib, EntryPoint = "FPDF_GetPageBoundingBox")]
    public static extern int FPDF_GetPageBoundingBox(nint page, out FS_RECTF rect);

    /// <summary>
    /// Quarter turns clockwise, 0 to 3; for example, 1 is 90 degrees.
    /// </summary>
    [DllImport(Lib, EntryPoint = "FPDFPage_GetRotation")]
    public static extern int FPDFPage_GetRotation(nint page);

    [DllImport(Lib, EntryPoint = "FPDFPage_Flatten")]
    public static extern int FPDFPage_Flatten(nint page, int flag);

    /// <summary>
    /// With firstScan 0, pdfium allocates the pixels itself. With a caller buffer, stride is the
    /// row size in bytes (width*4 for BGRA) and the buffer must outlive the bitmap. Returns 0 on
    /// failure.
    /// </summary>
    [DllImport(Lib, EntryPoint = "FPDFBitmap_CreateEx")]
    public static extern nint FPDFBitmap_CreateEx(int width, int height, int format, nint firstScan, int stride);

    /// <summary>
    /// color is 0xAARRGGBB; for example, 0xFFFFFFFF fills opaque white before rendering.
    /// </summary>
    [DllImport(Lib, EntryPoint = "FPDFBitmap_FillRect")]
    public static extern void FPDFBitmap_FillRect(nint bitmap, int left, int top, int width, int height, uint color);

    [DllImport(Lib, EntryPoint = "FPDFBitmap_Destroy")]
    public static extern void FPDFBitmap_Destroy(nint bitmap);

    [DllImport(Lib, EntryPoint = "FPDF_RenderPageBitmap")]
    public static extern void FPDF_RenderPageBitmap(nint bitmap, nint page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);

    /// <summary>
    /// Paints form fields over an already rendered page, so call it after FPDF_RenderPageBitmap
    /// with the same geometry and rotation.
    /// </summary>
    [DllImport(Lib, EntryPoint = "FPDF_FFLDraw")]
    public static extern void FPDF_FFLDraw(nint form, nint bitmap, nint page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);

    /// <summary>
    /// formInfo must point to a form-fill info struct that stays valid until
    /// FPDFDOC_ExitFormFillEnvironment. Returns 0 on failure.
    /// </summary>
    [DllImport(Lib, EntryPoint = "FPDFDOC_InitFormFillEnvironment")]
    public static extern nint FPDFDOC_InitFormFillEnvironment(nint doc, nint formInfo);

    [DllImport(Lib, EntryPoint = "FPDFDOC_ExitFormFillEnvironment")]
    public static extern void FPDFDOC_ExitFormFillEnvironment(nint form);

    /// <summary>
    /// Goes after FPDF_LoadPage for pages used with a form handle; the matching
    /// FORM_OnBeforeClosePage must come before FPDF_ClosePage.
    /// </summary>
    [DllImport(Lib, EntryPoint = "FORM_OnAfterLoadPage")]
    public static extern void FORM_OnAfterLoadPage(nint page, nint form);

    [DllImport(Lib, EntryPoint = "FORM_OnBeforeClosePage")]
    public static extern void FORM_OnBeforeClosePage(nint page, nint form);

    [DllImport(Lib, EntryPoint = "FPDF_SetFormFieldHighlightAlpha")]
    public static extern void FPDF_SetFormFieldHighlightAlpha(nint form, byte alpha);

    [DllImport(Lib, EntryPoint = "FPDFPage_GetAnnotCount")]
    public static extern int FPDFPage_GetAnnotCount(nint page);

    /// <summary>
    /// Indices run from 0 to GetAnnotCount−1, and every handle needs FPDFPage_CloseAnnot.
    /// </summary>
    [DllImport(Lib, EntryPoint = "FPDFPage_GetAnnot")]
    public static extern nint FPDFPage_GetAnnot(nint page, int index);

    [DllImport(Lib, EntryPoint = "FPDFPage_CloseAnnot")]
    public static extern void FPDFPage_CloseAnnot(nint annot);

    [DllImport(Lib, EntryPoint = "FPDFAnnot_GetSubtype")]
    public static extern int FPDFAnnot_GetSubtype(nint annot);

    /// <summary>
    /// Coordinates are page points with the origin at the bottom left, so top is greater than
    /// bottom.
    /// </summary>
    [DllImport(Lib, EntryPoint = "FPDFAnnot_GetRect")]
    public static extern int FPDFAnnot_GetRect(nint annot, out FS_RECTF rect);

    [DllImport(Lib, EntryPoint = "FPDFAnnot_GetFlags")]
    public static extern int FPDFAnnot_GetFlags(nint annot);

    [DllImport(Lib, EntryPoint = "FPDFAnnot_SetFlags")]
    public static extern int FPDFAnnot_SetFlags(nint annot, int flags);

    [DllImport(Lib, EntryPoint = "FPDFAnnot_HasKey")]
    public static extern int FPDFAnnot_HasKey(nint annot, [MarshalAs(UnmanagedType.LPStr)] string key);

    [DllImport(Lib, EntryPoint = "FPDFAnnot_GetStringValue")]
    public static extern CULong FPDFAnnot_GetStringValue(nint annot, [MarshalAs(UnmanagedType.LPStr)] string key, nint buffer, CULong buflen);

    [DllImport(Lib, EntryPoint = "FPDFAnnot_GetNumberValue")]
    public static extern int FPDFAnnot_GetNumberValue(nint annot, [MarshalAs(UnmanagedType.LPStr)] string key, out float value);

    /// <summary>
    /// The form-field calls need the handle from FPDFDOC_InitFormFillEnvironment. The type is −1 on
    /// error, otherwise a code from 0 to 7.
    /// </summary>
    [DllImport(Lib, EntryPoint = "FPDFAnnot_GetFormFieldType")]
    public static extern int FPDFAnnot_GetFormFieldType(nint form, nint annot);

    [DllImport(Lib, EntryPoint = "FPDFAnnot_GetFormFieldFlags")]
    public static extern int FPDFAnnot_GetFormFieldFlags(nint form, nint annot);

    [DllImport(Lib, EntryPoint = "FPDFAnnot_GetFormFieldName")]
    public static extern CULong FPDFAnnot_GetFormFieldName(nint form, nint annot, nint buffer, CULong buflen);

    [DllImport(Lib, EntryPoint = "FPDFAnnot_GetFormFieldAlternateName")]
    public static extern CULong FPDFAnnot_GetFormFieldAlternateName(nint form, nint annot, nint buffer, CULong buflen);

    [DllImport(Lib, EntryPoint = "FPDFAnnot_GetFormFieldValue")]
    public static extern CULong FPDFAnnot_GetFormFieldValue(nint form, nint annot, nint buffer, CULong buflen);

    [DllImport(Lib, EntryPoint = "FPDFAnnot_GetFormFieldExportValue")]
    public static extern CULong FPDFAnnot_GetFormFieldExportValue(nint form, nint annot, nint buffer, CULong buflen);

    [DllImport(Lib, EntryPoint = "FPDFAnnot_GetOptionCount")]
    public static extern int FPDFAnnot_GetOptionCount(nint form, nint annot);

    [DllImport(Lib, EntryPoint = "FPDFAnnot_GetOptionLabel")]
    public static extern CULong FPDFAnnot_GetOptionLabel(nint form, nint annot, int index, nint buffer, CULong buflen);

    [DllImport(Lib, EntryPoint = "FPDFAnnot_IsOptionSelected")]
    public static extern int FPDFAnnot_IsOptionSelected(nint form, nint annot, int index);

    [DllImport(Lib, EntryPoint = "FPDFAnnot_GetFontSize")]
    public static extern int FPDFAnnot_GetFontSize(nint form, nint annot, out float value);

    [DllImport(Lib, EntryPoint = "FPDFAnnot_GetFontColor")]
    public static extern int FPDFAnnot_GetFontColor(nint form, nint annot, out uint r, out uint g, out uint b);

    [DllImport(Lib, EntryPoint = "FPDFAnnot_IsChecked")]
    public static extern int FPDFAnnot_IsChecked(nint form, nint annot);

    [DllImport(Lib, EntryPoint = "FPDFAnnot_GetFormControlCount")]
    public static extern int FPDFAnnot_GetFormControlCount(nint form, nint annot);

    [DllImport(Lib, EntryPoint = "FPDFAnnot_GetFormControlIndex")]
    public static extern int FPDFAnnot_GetFormControlIndex(nint form, nint annot);

    [DllImport(Lib, EntryPoint = "FPDFAnnot_GetFormAdditionalActionJavaScript")]
    public static extern CULong FPDFAnnot_GetFormAdditionalActionJavaScript(nint form, nint annot, int evt, nint buffer, CULong buflen);

    [DllImport(Lib, EntryPoint = "FPDFText_LoadPage")]
    public static extern nint FPDFText_LoadPage(nint page);

    [DllImport(Lib, EntryPoint = "FPDFText_ClosePage")]
    public static extern void FPDFText_ClosePage(nint textPage);

    [DllImport(Lib, EntryPoint = "FPDFText_CountChars")]
    public static extern int FPDFText_CountChars(nint textPage);

    [DllImport(Lib, EntryPoint = "FPDFText_GetUnicode")]
    public static extern uint FPDFText_GetUnicode(nint textPage, int index);

    [DllImport(Lib, EntryPoint = "FPDFText_GetLooseCharBox")]
    public static extern int FPDFText_GetLooseCharBox(nint textPage, int index, out FS_RECTF rect);

    /// <summary>
    /// The outputs come in the order left, right, bottom, top, unlike FS_RECTF's left, top, right,
    /// bottom.
    /// </summary>
    [DllImport(Lib, EntryPoint = "FPDFText_GetCharBox")]
    public static extern int FPDFText_GetCharBox(nint textPage, int index, out double left, out double right, out double bottom, out double top);

    [DllImport(Lib, EntryPoint = "FPDFText_GetFontSize")]
    public static extern double FPDFText_GetFontSize(nint textPage, int index);

    [DllImport(Lib, EntryPoint = "FPDFText_GetFontWeight")]
    public static extern int FPDFText_GetFontWeight(nint textPage, int index);

    [DllImport(Lib, EntryPoint = "FPDFText_GetFontInfo")]
    public static extern CULong FPDFText_GetFontInfo(nint textPage, int index, nint buffer, CULong buflen, out int flags);

    [DllImport(Lib, EntryPoint = "FPDFText_GetFillColor")]
    public static extern int FPDFText_GetFillColor(nint textPage, int index, out uint r, out uint g, out uint b, out uint a);

    [DllImport(Lib, EntryPoint = "FPDFText_GetCharAngle")]
    public static extern float FPDFText_GetCharAngle(nint textPage, int index);

    [DllImport(Lib, EntryPoint = "FPDFText_GetCharOrigin")]
    public static extern int FPDFText_GetCharOrigin(nint textPage, int index, out double x, out double y);

    /// <summary>
    /// Passing bookmark 0 gives the first top-level entry; following FirstChild and NextSibling
    /// until 0 walks the whole outline tree.
    /// </summary>
    [DllImport(Lib, EntryPoint = "FPDFBookmark_GetFirstChild")]
    public static extern nint FPDFBookmark_GetFirstChild(nint doc, nint bookmark);

    [DllImport(Lib, EntryPoint = "FPDFBookmark_GetNextSibling")]
    public static extern nint FPDFBookmark_GetNextSibling(nint doc, nint bookmark);

    [DllImport(Lib, EntryPoint = "FPDFBookmark_GetTitle")]
    public static extern CULong FPDFBookmark_GetTitle(nint bookmark, nint buffer, CULong buflen);

    /// <summary>
    /// Returns 0 when the bookmark has no direct destination; FPDFBookmark_GetAction followed by
    /// FPDFAction_GetDest may still yield one.
    /// </summary>
    [DllImport(Lib, EntryPoint = "FPDFBookmark_GetDest")]
    public static extern nint FPDFBookmark_GetDest(nint doc, nint bookmark);

    [DllImport(Lib, EntryPoint = "FPDFBookmark_GetAction")]
    public static extern nint FPDFBookmark_GetAction(nint bookmark);

    [DllImport(Lib, EntryPoint = "FPDFAction_GetDest")]
    public static extern nint FPDFAction_GetDest(nint doc, nint action);

    [DllImport(Lib, EntryPoint = "FPDFDest_GetDestPageIndex")]
    public static extern int FPDFDest_GetDestPageIndex(nint doc, nint dest);

    [DllImport(Lib, EntryPoint = "FPDFDest_GetLocationInPage")]
    public static extern int FPDFDest_GetLocationInPage(nint dest, out int hasX, out int hasY, out int hasZoom, out float x, out float y, out float zoom);

    [DllImport(Lib, EntryPoint = "FPDF_GetSignatureCount")]
    public static extern int FPDF_GetSignatureCount(nint doc);

    [DllImport(Lib, EntryPoint = "FPDF_GetSignatureObject")]
    public static extern nint FPDF_GetSignatureObject(nint doc, int index);

    [DllImport(Lib, EntryPoint = "FPDFSignatureObj_GetContents")]
    public static extern CULong FPDFSignatureObj_GetContents(nint sig, nint buffer, CULong length);

    /// <summary>
    /// Here length and the result count ints, not bytes, so the buffer needs 4 bytes per entry.
    /// </summary>
    [DllImport(Lib, EntryPoint = "FPDFSignatureObj_GetByteRange")]
    public static extern CULong FPDFSignatureObj_GetByteRange(nint sig, nint buffer, CULong length);

    /// <summary>
    /// SubFilter and time come back as 7-bit ASCII with a terminator, while the reason comes back
    /// as UTF-16LE.
    /// </summary>
    [DllImport(Lib, EntryPoint = "FPDFSignatureObj_GetSubFilter")]
    public static extern CULong FPDFSignatureObj_GetSubFilter(nint sig, nint buffer, CULong length);

    [DllImport(Lib, EntryPoint = "FPDFSignatureObj_GetReason")]
    public static extern CULong FPDFSignatureObj_GetReason(nint sig, nint buffer, CULong length);

    [DllImport(Lib, EntryPoint = "FPDFSignatureObj_GetTime")]
    public static extern CULong FPDFSignatureObj_GetTime(nint sig, nint buffer, CULong length);
}

/// <summary>
/// Cdecl matches pdfium's callback convention. Here self is the FPDF_FILEWRITE pointer, and
/// returning nonzero reports that size bytes from data were written.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal delegate int WriteBlockCallback(nint self, nint data, CULong size);

/// <summary>
/// Must match the native layout: version set to 1, then a function pointer such as
/// Marshal.GetFunctionPointerForDelegate returns for a WriteBlockCallback.
/// </summary>
internal struct FPDF_FILEWRITE
{
    public int version;
    public nint WriteBlock;
}

/// <summary>
/// The field order must match the native struct, or every out rectangle reads scrambled.
/// </summary>
internal struct FS_RECTF
{
    public float left, top, right, bottom;
}

internal struct FS_SIZEF
{
    public float width, height;
}
