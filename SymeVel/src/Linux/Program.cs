using System;
using System.Linq;
using Avalonia;
using SymeVel.App;
using SymeVel.App.Services;

namespace SymeVel.Linux;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // File managers may pass the opened file as a URI
        // (file:///home/user/book.pdf). Convert it into a normal local path
        // before passing it to the shared App startup logic.
        var startup = args.FirstOrDefault(a => !a.StartsWith('-'));
        if (startup is not null && startup.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
            startup = new Uri(startup).LocalPath;
        // Both are set before the Avalonia app is built and started below.
        SymeVelApp.StartupFile = startup;
        Platform.Current = new LinuxPlatform();

        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() => SymeVelApp.Configure(AppBuilder.Configure<SymeVelApp>()
        .UsePlatformDetect())
        .LogToTrace();
}
