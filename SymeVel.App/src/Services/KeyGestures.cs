using Avalonia.Input;

namespace SymeVel.App.Services;

/// <summary>Clipboard shortcuts as the menus show them: Cmd on macOS, Ctrl elsewhere.</summary>
public static class KeyGestures
{
    private static readonly KeyModifiers Command = OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control;

    public static readonly KeyGesture Copy = new(Key.C, Command);
    public static readonly KeyGesture Cut = new(Key.X, Command);
    public static readonly KeyGesture Paste = new(Key.V, Command);

    /// <summary>Text that <see cref="KeyGesture.Parse"/> reads back, e.g. "Ctrl+C".</summary>
    public static string GestureText(KeyGesture gesture) => gesture.ToString();
}
