using System.Reflection;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Threading;
using SymeVel.App;
using SymeVel.App.Services;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(SymeVel.Tests.AppHarness))]
// The app's statics (settings, platform, palette) and the headless session are shared: one test at a time, in one
// application for the whole run.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]

namespace SymeVel.Tests;

/// <summary>
/// Starts the app as Program.Main does, on Avalonia's headless platform with Skia drawing, and gives the
/// tests the view, its private state and rendered frames.
/// </summary>
public static class AppHarness
{
    /// <summary>The app's data folder is a fresh temporary one for the whole test run.</summary>
    [ModuleInitializer]
    internal static void UseTemporaryDataFolder()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("symevel-config").FullName);
        // The update check at start asks this machine (a closed port) instead of the public address.
        Environment.SetEnvironmentVariable(UpdateService.UrlVariable, "https://127.0.0.1:9/download/latest.json");
        // The program's own platform class, as the launcher sets it.
        Platform.Current = (Platform)Activator.CreateInstance(
            Type.GetType("SymeVel.Linux.LinuxPlatform, SymeVel", throwOnError: true)!, nonPublic: true)!;
    }

    public static AppBuilder BuildAvaloniaApp() =>
        SymeVelApp.Configure(AppBuilder.Configure<SymeVelApp>())
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    /// <summary>Writes <paramref name="bytes"/> as <paramref name="name"/> into a new temporary folder.</summary>
    public static string TempFile(string name, byte[] bytes)
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory("symevel").FullName, name);
        File.WriteAllBytes(file, bytes);
        return file;
    }

    /// <summary>Shows a main view in a window, opening <paramref name="file"/> as the program does at start.</summary>
    public static (Window Window, MainView View) Start(string? file = null)
    {
        var view = new MainView(file);
        var window = new MainWindow(view) { Width = 1280, Height = 800 };
        window.Show();
        Pump();
        return (window, view);
    }

    private static readonly MethodInfo OnOsTimer =
        typeof(Dispatcher).GetMethod("OnOSTimer", BindingFlags.Instance | BindingFlags.NonPublic)!;

    /// <summary>Runs the UI thread's jobs and render ticks until <paramref name="done"/> holds or the time is up.</summary>
    public static bool Pump(Func<bool>? done = null, int timeoutMs = 10000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        do
        {
            // The headless dispatcher fires due DispatcherTimers (the viewer's render timer among them) only
            // from its own loop, which tests don't run: let it promote them here.
            OnOsTimer.Invoke(Dispatcher.UIThread, null);
            Dispatcher.UIThread.RunJobs();
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            if (done?.Invoke() == true) return true;
            Thread.Sleep(20);
        } while (done is not null && DateTime.UtcNow < until);
        return done is null;
    }

    /// <summary>Runs an async UI action to its end.</summary>
    public static T Run<T>(Func<Task<T>> action)
    {
        var task = action();
        Assert.True(Pump(() => task.IsCompleted, 30000), "Die Aktion wurde nicht fertig.");
        return task.GetAwaiter().GetResult();
    }

    public static void Run(Func<Task> action) => Run(async () => { await action(); return true; });

    /// <summary>A private field or property of the view (or of any object).</summary>
    public static T Get<T>(object target, string name)
    {
        var type = target.GetType();
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        if (type.GetField(name, flags) is { } f) return (T)f.GetValue(target)!;
        return (T)type.GetProperty(name, flags)!.GetValue(target)!;
    }

    /// <summary>Calls a private method of the view (or of any object).</summary>
    public static object? Call(object target, string name, params object?[] args) =>
        target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
            .Single(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(target, args);
}
