/*
 * Holds a required form result plus two flags telling the caller what to do next.
 */
using System.Windows;
using System.Windows.Controls;
using SymeVel.Controls;
using SymeVel.Core.Forms;

namespace SymeVel.Dialogs;

public sealed class ExcelFormDialogResult
{
    public required ExcelFormResult Result { get; init; }
    public bool OpenDesigner { get; init; }
    public bool ContinueWithMailMerge { get; init; }
}
