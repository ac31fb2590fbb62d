using Avalonia.Controls;

namespace Peldevio.Ui;

/// <summary>Fluent helpers for building controls in code.</summary>
public static class UiExtensions
{
    /// <summary>Runs <paramref name="setup"/> on the control and returns it, for use inside an expression.</summary>
    public static T With<T>(this T control, Action<T> setup) where T : Control
    {
        setup(control);
        return control;
    }

    /// <summary>Short form of <see cref="With{T}"/>.</summary>
    public static T D<T>(this T control, Action<T> setup) where T : Control => control.With(setup);

    /// <summary>Gives the control the "dim" style class (secondary text colour).</summary>
    public static T Dim<T>(this T control) where T : Control
    {
        control.Classes.Add("dim");
        return control;
    }
}
