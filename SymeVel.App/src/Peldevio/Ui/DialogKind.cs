/*
 * Defines four dialog kinds: information, question, warning and error.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Peldevio.Ui
{
    public enum DialogKind { Info, Question, Warning, Error }
}
