/*
 * Creates fonts whose family names first pass through the system font resolver, and word-wraps
 * text to a width. Widths come from measuring with the XGraphics that will draw the text. Wrap
 * splits at hard line breaks first, then packs words greedily. It splits any single word that is
 * still too wide.
 */
using SymeVel.Core.Model;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.Filters;
using PdfSharp.Pdf.Security;
using PdfSharp.Snippets.Font;

namespace SymeVel.Core.Writing;

/// <summary>Shared font factory.</summary>
public static class PdfFonts
{
    public static XFont Create(string family, double size, bool bold = false, bool italic = false,
        bool underline = false)
    {
        SystemFontResolver.Install();
        string resolved = SystemFontResolver.Instance.ResolveFamily(family);
        var style = XFontStyleEx.Regular;
        if (bold) style |= XFontStyleEx.Bold;
        if (italic) style |= XFontStyleEx.Italic;
        if (underline) style |= XFontStyleEx.Underline;
        // The size is clamped to at least 1.
        return new XFont(resolved, Math.Max(1, size), style, new XPdfFontOptions(PdfFontEncoding.Automatic));
    }

    /// <summary>Word-wrap text (embedded newlines are hard breaks).</summary>
    public static List<string> Wrap(XGraphics g, string text, XFont font, double maxWidth)
    {
        var lines = new List<string>();
        // CRLF and lone CR are normalised to LF, so every kind of break splits paragraphs. An
        // empty paragraph yields an empty line.
        foreach (string para in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            // A non-positive width disables wrapping, so each paragraph stays whole.
            if (maxWidth <= 0 || g.MeasureString(para, font).Width <= maxWidth) { lines.Add(para); continue; }
            string cur = "";
            foreach (string w in para.Split(' '))
            {
                string test = cur.Length == 0 ? w : cur + " " + w;
                if (g.MeasureString(test, font).Width <= maxWidth) cur = test;
                else
                {
                    if (cur.Length > 0) lines.Add(cur);
                    cur = w;
                    // An over-wide word is cut at its longest fitting prefix, keeping at least one
                    // character per piece. A single character wider than maxWidth is therefore
                    // kept as it is.
                    while (cur.Length > 1 && g.MeasureString(cur, font).Width > maxWidth) // break long token
                    {
                        int cut = cur.Length - 1;
                        while (cut > 1 && g.MeasureString(cur[..cut], font).Width > maxWidth) cut--;
                        lines.Add(cur[..cut]);
                        cur = cur[cut..];
                    }
                }
            }
            // The last partial line of each paragraph is always added.
            lines.Add(cur);
        }
        return lines;
    }
}
