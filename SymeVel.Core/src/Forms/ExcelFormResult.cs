using System.Collections.Generic;
using System.Linq;
using SymeVel.Core.Model;

namespace SymeVel.Core.Forms;

/// <summary>Everything produced by converting an xlsx questionnaire template into a fillable PDF.</summary>
public sealed class ExcelFormResult
{
    /// <summary>Finished PDF with AcroForm fields.</summary>
    public required byte[] Pdf { get; init; }

    /// <summary>The fields, in the order they were created, with their recognised defaults.</summary>
    public required List<FieldDefinition> Fields { get; init; }

    /// <summary>Number of pages in the finished PDF.</summary>
    public int PageCount { get; init; }

    /// <summary>
    /// One form field per field name. Every included definition that shares a name becomes
    /// a widget of that field, on its own page and with its own bounds.
    /// </summary>
    public List<SymeVel.Core.Model.FormField> CreateFields(IReadOnlyList<PageEntry> pages)
    {
        var fields = new List<SymeVel.Core.Model.FormField>();
        // Excluded definitions and those whose page index is past the last page are dropped.
        // GroupBy keeps first-appearance order, so fields follow the order of their first
        // definition; no definitions give an empty list.
        foreach (var group in Fields
            .Where(f => f.Include && f.PageIndex < pages.Count)
            .GroupBy(f => f.Name))
        {
            // Field-wide settings (kind, options, default, font size, multiline, border) come only
            // from the first definition with this name; later ones add just a page, bounds and
            // export value.
            var first = group.First();
            var field = new SymeVel.Core.Model.FormField
            {
                Name = first.Name,
                Kind = first.Kind,
                Options = first.Options.ToList(),
                DateFormat = first.DateFormat,
                FontSize = first.FontSize,
                Value = first.DefaultValue,
            };
            if (first.Multiline)
            {
                field.SetFlag(FormFlags.Multiline, true);
            }
            if (first.Kind is FormFieldKind.CheckBox or FormFieldKind.RadioButton)
            {
                // A grey frame makes the graphic stand out as control, rather than ink.
                field.BorderColor = 0x404040;
            }
            foreach (var definition in group)
            {
                // Check boxes and radio buttons with an empty export value get "Ja"; other kinds
                // get an empty one.
                var widget = new FormWidget(field, pages[definition.PageIndex])
                {
                    Bounds = definition.Bounds,
                    ExportValue = definition.Kind is FormFieldKind.CheckBox or FormFieldKind.RadioButton
                        ? (definition.ExportValue.Length > 0 ? definition.ExportValue : "Ja")
                        : "",
                };
                field.Widgets.Add(widget);
            }
            fields.Add(field);
        }
        return fields;
    }

    /// <summary>Things that need attention.</summary>
    public List<string> Warnings { get; } = new();

    /// <summary>Title, or empty.</summary>
    public string Title { get; init; } = "";
}
