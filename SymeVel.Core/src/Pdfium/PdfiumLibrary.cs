namespace SymeVel.Core.Pdfium;

/// <summary>
/// Process-wide PDFium state. PDFium is not thread-safe, so every call into it runs under <see cref="Sync"/>.
/// </summary>
public static class PdfiumLibrary
{
    public static readonly object Sync = new();
    private static bool _initialized;

    public static void EnsureInitialized()
    {
        lock (Sync)
        {
            if (_initialized) return;
            PdfiumNative.FPDF_InitLibrary();
            _initialized = true;
        }
    }
}

/// <summary>A top-down BGRA bitmap; Stride bytes per row.</summary>
public sealed class RenderedImage
{
    public int Width { get; init; }
    public int Height { get; init; }
    public int Stride { get; init; }
    public byte[] Pixels { get; init; } = [];
}

/// <summary>A rectangle in device pixels.</summary>
public readonly record struct PixelRect(int X, int Y, int Width, int Height);

/// <summary>The file could not be loaded; the message says why, in German.</summary>
public class PdfLoadException(string message) : Exception(message);

/// <summary>The file is encrypted and the password was missing or wrong.</summary>
public sealed class PdfPasswordException() : PdfLoadException("Das Dokument ist kennwortgeschützt.");

/// <summary>Annotation subtypes (FPDF_ANNOT_*).</summary>
internal static class AnnotationKind
{
    public const int Widget = PdfiumNative.FPDF_ANNOT_WIDGET;
}

/// <summary>Annotation flags (FPDF_ANNOT_FLAG_*).</summary>
internal static class AnnotationFlag
{
    public const int Hidden = PdfiumNative.FPDF_ANNOT_FLAG_HIDDEN;
}

/// <summary>Render flags for FPDF_RenderPageBitmap and FPDF_FFLDraw.</summary>
internal static class RenderFlag
{
    public const int Annotations = PdfiumNative.FPDF_ANNOT;
    public const int Printing = PdfiumNative.FPDF_PRINTING;
}

/// <summary>FPDF_GetFormType results (FORMTYPE_*).</summary>
internal static class FormType
{
    public const int None = 0;
    public const int AcroForm = 1;
    public const int XFAFull = 2;
    public const int XFAForeground = 3;
}

/// <summary>Form field additional-action events (FPDF_ANNOT_AACTION_*).</summary>
internal static class AdditionalActionType
{
    public const int KeyStroke = 12;
    public const int Format = 13;
    public const int Validate = 14;
    public const int Calculate = 15;
}
