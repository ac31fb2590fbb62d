/*
 * Reads and builds raw PDFsharp objects: it resolves references, pulls typed values out of
 * dictionaries, walks /Parent chains, builds rectangle, color and matrix arrays, and formats
 * content-stream operators. Every reader goes through Resolve, so a value stored directly and one
 * behind an indirect reference are treated the same. NewStream and NewDict register objects with
 * the document so they get a Reference, which AppendPageContent and AddResource then store.
 * Numbers in operator strings pass through F so they are culture-independent.
 */
using System.Reflection;
using SymeVel.Core.Model;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

namespace SymeVel.Core.Writing;

/// <summary>Hilfsmethoden für direktes PDF-Dictionary-Manipulieren (string-basiert).</summary>
internal static class PdfLowLevel
{
    /// <summary>
    /// The non-public PdfForm property is looked up once, in the static initializer. If it is
    /// missing, type initialization throws, so any use of PdfLowLevel fails, not only
    /// GetFormXObject.
    /// </summary>
    private static readonly PropertyInfo PdfFormProperty =
        typeof(XForm).GetProperty("PdfForm", BindingFlags.Instance | BindingFlags.NonPublic)
        ?? throw new InvalidOperationException("PDFsharp: XForm.PdfForm nicht gefunden (inkompatible Version).");

    public static PdfFormXObject GetFormXObject(XForm form)
        => (PdfFormXObject)PdfFormProperty.GetValue(form)!;

    /// <summary>
    /// Rounds to 4 decimals and prints up to four fraction digits with the invariant culture, so
    /// the decimal point is always '.'; for example 1.23456 becomes "1.2346" and 2.0 becomes "2".
    /// </summary>
    public static string F(double v) => Math.Round(v, 4).ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);

    // ---------------------------------------------------------------- Objektzugriff

    public static PdfItem? Resolve(PdfItem? item)
    {
        // Direct items pass through unchanged, and null stays null.
        if (item is PdfReference r) return r.Value;
        return item;
    }

    /// <summary>
    /// Returns null when the item is missing or resolves to a different type.
    /// </summary>
    public static PdfDictionary? Dict(PdfItem? item) => Resolve(item) as PdfDictionary;
    public static PdfArray? Array(PdfItem? item) => Resolve(item) as PdfArray;

    public static PdfDictionary? GetDict(PdfDictionary d, string key) => Dict(d.Elements[key]);
    public static PdfArray? GetArray(PdfDictionary d, string key) => Array(d.Elements[key]);

    public static string? GetName(PdfDictionary d, string key)
        => Resolve(d.Elements[key]) is PdfName n ? n.Value : null;

    /// <summary>
    /// PdfName.Value keeps its leading slash, which GetName returns as is; here the slash is
    /// trimmed so names and strings read alike.
    /// </summary>
    public static string? GetText(PdfDictionary d, string key)
    {
        return Resolve(d.Elements[key]) switch
        {
            PdfString s => s.Value,
            PdfName n => n.Value.TrimStart('/'),
            _ => null,
        };
    }

    /// <summary>
    /// Only integer, real and long values count; anything else, including null, gives null, and
    /// callers usually fall back to 0.
    /// </summary>
    public static double? GetNumber(PdfItem? item)
    {
        return Resolve(item) switch
        {
            PdfInteger i => i.Value,
            PdfReal r => r.Value,
            PdfLongInteger l => l.Value,
            _ => null,
        };
    }

    /// <summary>Sucht einen Key entlang der /Parent-Kette (bis zu 32 Ebenen).</summary>
    public static PdfItem? Inherited(PdfDictionary d, string key)
    {
        PdfDictionary? cur = d;
        // The 32-level limit stops a cyclic /Parent chain from looping forever; a key found only
        // deeper than that is reported as null.
        for (int depth = 0; cur != null && depth < 32; depth = depth + 1)
        {
            PdfItem? item = cur.Elements[key];
            // The nearest dictionary holding the key wins, so a child's value overrides its
            // parents'.
            if (item != null)
                return item;
            cur = GetDict(cur, "/Parent");
        }

        return null;
    }

    // ---------------------------------------------------------------- Konstruktion

    public static PdfString Str(string s)
        => s.All(static c => c < 128) ? new PdfString(s) : new PdfString(s, PdfStringEncoding.Unicode);

    /// <summary>
    /// Left, Bottom, Right, Top is the PDF rectangle order; values are rounded to 3 decimals.
    /// </summary>
    public static PdfArray RectArray(PdfDocument doc, PdfBox b)
        => new(doc, [
            new PdfReal(Math.Round(b.Left, 3)), new PdfReal(Math.Round(b.Bottom, 3)),
            new PdfReal(Math.Round(b.Right, 3)), new PdfReal(Math.Round(b.Top, 3)),
        ]);

    public static PdfBox? ReadRect(PdfDictionary d, string key = "/Rect")
    {
        PdfArray? a = GetArray(d, key);
        if (a == null || a.Elements.Count < 4)
            return null;
        // Non-numeric entries read as 0, and elements beyond the fourth are ignored.
        double[] v = Enumerable.Range(0, 4).Select(i => GetNumber(a.Elements[i]) ?? 0d).ToArray();
        return new PdfBox(v[0], v[1], v[2], v[3]).Normalize();
    }

    /// <summary>
    /// For example, 0xFF8000 becomes [1, 0.502, 0].
    /// </summary>
    public static PdfArray ColorArray(PdfDocument doc, uint rgb)
        => new(doc, [
            new PdfReal(Math.Round(((rgb >> 16) & 0xFF) / 255d, 3)),
            new PdfReal(Math.Round(((rgb >> 8) & 0xFF) / 255d, 3)),
            new PdfReal(Math.Round((rgb & 0xFF) / 255d, 3)),
        ]);

    /// <summary>Farbarray (Gray/RGB/CMYK) → 0xRRGGBB; CMYK via (1-C)(1-K) vereinfacht.</summary>
    public static uint? ReadColor(PdfDictionary? d, string key)
    {
        if (d == null)
            return null;
        PdfArray? a = GetArray(d, key);
        if (a == null)
            return null;
        double[] v = a.Elements.Select(e => GetNumber(e) ?? 0d).ToArray();
        // Scales a 0..1 component to 0..255 with rounding and clamping, so out-of-range input such
        // as 1.2 gives 255.
        static uint B(double x) => (uint)Math.Clamp(Math.Round(x * 255), 0, 255);
        // The array length selects the color space: 1 is gray copied to all channels, 3 is RGB, 4
        // is CMYK, and any other length gives null. For example, CMYK [0, 0.5, 0, 0.2] gives
        // R=0.8→204, G=0.4→102, B=0.8→204, so 0xCC66CC.
        return v.Length switch
        {
            1 => (B(v[0]) << 16) | (B(v[0]) << 8) | B(v[0]),
            3 => (B(v[0]) << 16) | (B(v[1]) << 8) | B(v[2]),
            4 => (B((1 - v[0]) * (1 - v[3])) << 16) | (B((1 - v[1]) * (1 - v[3])) << 8) | B((1 - v[2]) * (1 - v[3])),
            _ => null,
        };
    }

    /// <summary>
    /// For example, 0xFF0000 with stroke true gives "1 0 0 RG".
    /// </summary>
    public static string ColorOp(uint rgb, bool stroke)
        => $"{F(((rgb >> 16) & 0xFF) / 255d)} {F(((rgb >> 8) & 0xFF) / 255d)} {F((rgb & 0xFF) / 255d)} {(stroke ? "RG" : "rg")}";

    /// <summary>
    /// Alpha is clamped to 0..1 before being scaled to 0..255.
    /// </summary>
    public static XColor ToXColor(uint rgb, double alpha = 1)
        => XColor.FromArgb((int)Math.Round(Math.Clamp(alpha, 0, 1) * 255), (int)((rgb >> 16) & 0xFF), (int)((rgb >> 8) & 0xFF), (int)(rgb & 0xFF));

    /// <summary>
    /// Adding the stream as an indirect object gives it the Reference that AppendPageContent
    /// inserts into /Contents.
    /// </summary>
    public static PdfDictionary NewStream(PdfDocument doc, byte[] data)
    {
        var s = new PdfDictionary(doc);
        s.CreateStream(data);
        doc.Internals.AddObject(s);
        return s;
    }

    /// <summary>
    /// With indirect false there is no Reference, so AddResource stores the dictionary inline.
    /// </summary>
    public static PdfDictionary NewDict(PdfDocument doc, bool indirect = true)
    {
        var d = new PdfDictionary(doc);
        if (indirect)
            doc.Internals.AddObject(d);
        return d;
    }

    /// <summary>Fügt dem Seiten-/Contents-Array einen Content-Stream hinzu; ein umschließendes q…Q-Paar
    /// isoliert den bestehenden Inhalt vom neuen.</summary>
    public static void AppendPageContent(PdfDocument doc, PdfPage page, string content)
    {
        // /Contents may be missing, a single stream, a direct array, or a reference to an array.
        PdfItem? existing = page.Elements["/Contents"];
        PdfArray contents;
        if (Resolve(existing) is PdfArray arr && existing is PdfReference)
        {
            // Ein indirekt referenziertes /Contents-Array wird nicht verändert, sondern in ein
            // neues direktes Array kopiert.
            contents = new PdfArray(doc);
            foreach (PdfItem item in arr.Elements)
                contents.Elements.Add(item);
        }
        else if (existing is PdfArray direct)
            contents = direct;
        else
        {
            // A single existing stream is wrapped as the first array element.
            contents = new PdfArray(doc);
            if (existing != null)
                contents.Elements.Add(existing);
        }

        // With prior content, a "q" stream goes first and "Q" is prepended to the new content, so
        // state changes left by the old content are undone before the new content runs. [old]
        // becomes [q, old, "\nQ\n"+content]; an empty page needs no pair.
        if (contents.Elements.Count > 0)
        {
            PdfDictionary pre = NewStream(doc, System.Text.Encoding.ASCII.GetBytes("q\n"));
            contents.Elements.Insert(0, pre.Reference!);
            content = "\nQ\n" + content;
        }

        PdfDictionary s = NewStream(doc, System.Text.Encoding.ASCII.GetBytes(content + "\n"));
        contents.Elements.Add(s.Reference!);
        // /Contents is written back as a direct array even if it was a reference before.
        page.Elements["/Contents"] = contents;
    }

    public static PdfDictionary PageResources(PdfDocument doc, PdfPage page)
    {
        // Only the page's own /Resources entry is read, not one inherited through /Parent; if it
        // is absent, a new direct dictionary is attached.
        PdfDictionary? res = GetDict(page, "/Resources");
        if (res == null)
        {
            res = new PdfDictionary(doc);
            page.Elements["/Resources"] = res;
        }

        return res;
    }

    /// <summary>Registriert ein Objekt in einer Resource-Kategorie unter freiem Namen.</summary>
    public static string AddResource(PdfDocument doc, PdfDictionary resources, string category, PdfObject obj, string prefix)
    {
        PdfDictionary? cat = GetDict(resources, category);
        if (cat == null)
        {
            cat = new PdfDictionary(doc);
            resources.Elements[category] = cat;
        }

        // Tries prefix1, prefix2, … until one is free; with /GS1 and /GS2 taken and prefix "GS",
        // the result is "/GS3".
        int n = 1;
        string name;
        do name = $"/{prefix}{n++}"; while (cat.Elements.ContainsKey(name));
        // Indirect objects are stored by reference and direct ones inline; the returned name
        // includes the slash, ready for use in content streams.
        cat.Elements[name] = obj.Reference is null ? obj : obj.Reference;
        return name;
    }

    /// <summary>ExtGState-Resource mit Deckkraft und optionalem BlendMode (Non-stroking + stroke).</summary>
    public static PdfDictionary NewExtGState(PdfDocument doc, double opacity, string? blendMode = null)
    {
        PdfDictionary gs = NewDict(doc);
        gs.Elements["/Type"] = new PdfName("/ExtGState");
        // /CA sets stroking and /ca non-stroking opacity, both to the same value.
        gs.Elements["/CA"] = new PdfReal(Math.Round(opacity, 3));
        gs.Elements["/ca"] = new PdfReal(Math.Round(opacity, 3));
        // blendMode is given without a slash, for example "Multiply".
        if (blendMode != null)
            gs.Elements["/BM"] = new PdfName("/" + blendMode);
        return gs;
    }

    /// <summary>Transformationsmatrix als cm-Operator (Seitenkoordinaten, y nach oben).</summary>
    public static string MatrixOp(Matrix2D m)
        => $"{F(m.A)} {F(m.B)} {F(m.C)} {F(m.D)} {F(m.E)} {F(m.F)} cm";

    /// <summary>
    /// The scale and rotation parts are rounded to 5 decimals, the translation to 4.
    /// </summary>
    public static PdfArray MatrixArray(PdfDocument doc, Matrix2D m)
        => new(doc, [
            new PdfReal(Math.Round(m.A, 5)), new PdfReal(Math.Round(m.B, 5)),
            new PdfReal(Math.Round(m.C, 5)), new PdfReal(Math.Round(m.D, 5)),
            new PdfReal(Math.Round(m.E, 4)), new PdfReal(Math.Round(m.F, 4)),
        ]);

    /// <summary>Achsenparalleles BBox eines rechteckigen Quell-Rects unter m.</summary>
    public static PdfBox TransformBox(Matrix2D m, double x0, double y0, double x1, double y1)
    {
        // All four corners are transformed because rotation or skew can make any corner an
        // extreme.
        var pts = new[] { m.Transform(x0, y0), m.Transform(x1, y0), m.Transform(x0, y1), m.Transform(x1, y1) };
        return new PdfBox(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Max(p => p.X), pts.Max(p => p.Y));
    }

    /// <summary>PDF-Zeitstempel (D:YYYYMMDDHHmmss±HH'mm').</summary>
    public static string PdfDate(DateTime t)
    {
        TimeSpan off = TimeZoneInfo.Local.GetUtcOffset(t);
        string sign = off < TimeSpan.Zero ? "-" : "+";
        // Duration makes the offset positive so hours and minutes print without a minus; the sign
        // is written separately, so an offset of −5:30 gives "-05'30'".
        off = off.Duration();
        return $"D:{t:yyyyMMddHHmmss}{sign}{off.Hours:00}'{off.Minutes:00}'";
    }
}
