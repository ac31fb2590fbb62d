/*
 * Plain data types: the character style of a text run, and a node in the document outline tree
 * with a target page and an optional vertical position.
 */
using	SymeVel.Core.Pdfium;

namespace SymeVel.Core.Model;

public sealed class CharStyle
{
    public string FontName { get; set; } = "";
    public double FontSize { get; set; } = 11;
    public int Weight { get; set; } = 400;
    public bool Italic { get; set; }
    public bool Serif { get; set; }
    public bool FixedPitch { get; set; }
    public uint Color { get; set; }

    /// <summary>
    /// A weight of 600 or more counts as bold, and so does "Bold" anywhere in the font name, in any
    /// case.
    /// </summary>
    public bool Bold => Weight >= 600 || FontName.Contains("Bold", StringComparison.OrdinalIgnoreCase);
}

public sealed class OutlineItem
{
    public OutlineItem(string title, int pageIndex, double? y) { Title = title; PageIndex = pageIndex; Y = y; }
    public string Title { get; }
    public int PageIndex { get; }
    public double? Y { get; }
    public List<OutlineItem> Children { get; } = new();
}
