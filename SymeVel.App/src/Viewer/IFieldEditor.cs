using Avalonia.Controls;
using Avalonia.Input;
using SymeVel.Core.Model;

namespace SymeVel.App.Viewer
{
    /// <summary>
    /// Inline widget for editing one <see cref="FormWidget"/>.
    /// </summary>
    public interface IFieldEditor
    {
        /// <summary>
        /// The single form widget this inline editor is bound to.
        /// </summary>
        FormWidget Widget { get; }
        void SyncFromModel();
    }
}
