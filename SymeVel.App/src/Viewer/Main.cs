using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;
using SymeVel.Core.Forms;
using SymeVel.Core.Model;

namespace SymeVel.App.Viewer
{
    /// <summary>
    /// The editing tool the user has picked: viewing and selection, text and image edits, markup
    /// annotations, or new form fields.
    /// </summary>
    public enum ToolMode
    {
        Select,
        Hand,
        TextSelect,
        AddText,
        ReplaceText,
        PlaceImage,
        Ink,
        Rectangle,
        Ellipse,
        Line,
        Arrow,
        Highlight,
        Underline,
        StrikeOut,
        Whiteout,
        Note,
        Stamp,
        /// <summary>
        /// Each Field value from here down places a new form field of one type.
        /// </summary>
        FieldText,
        FieldMultiline,
        FieldCheckBox,
        FieldRadio,
        FieldCombo,
        FieldList,
        FieldDate,
        FieldSignature
    }

    /// <summary>How the viewer sizes the current page to its available area.</summary>
    public enum ZoomMode
    {
        /// <summary>A user-chosen zoom factor.</summary>
        Custom,
        /// <summary>Fit the page width to the available width.</summary>
        FitWidth,
        /// <summary>Fit the whole page inside the available area.</summary>
        FitPage
    }
}
