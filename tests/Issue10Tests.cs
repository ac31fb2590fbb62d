using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using SymeVel.App;
using SymeVel.App.Viewer;
using Xunit;
using static SymeVel.Tests.AppHarness;

namespace SymeVel.Tests;

public class Issue10Tests
{
    [AvaloniaFact]
    public void Probe()
    {
        SymeVelApp.Settings.LightCanvas = true;
        var (window, view) = Start();
        var viewer = Get<DocumentView>(view, "Viewer");
        var p = (Panel)viewer.Parent!;
        Pump(() => false, 500);
        var a = (p.Background as ISolidColorBrush)?.Color.ToString();
        Call(view, "SwitchUiTheme", "Dark");
        Pump(() => false, 300);
        var b = (p.Background as ISolidColorBrush)?.Color.ToString();
        Call(view, "ApplyCanvasTheme", true);
        Pump(() => false, 300);
        var c = (p.Background as ISolidColorBrush)?.Color.ToString();
        Call(view, "SwitchUiTheme", "Neon");
        Pump(() => false, 300);
        var d = (p.Background as ISolidColorBrush)?.Color.ToString();
        window.Close();
        SymeVelApp.Settings.LightCanvas = false;
        Assert.Fail($"{a} {b} {c} {d}");
    }
}
