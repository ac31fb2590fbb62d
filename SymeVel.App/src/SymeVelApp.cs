/*
 * This Avalonia application class wires fonts, settings, theme and the main view together at
 * startup. Configure registers the bundled font collections on the AppBuilder.
 * OnFrameworkInitializationCompleted then loads settings, fills in a default author name,
 * initialises branding, applies a palette, prepares fonts and builds the MainView. StartupFile
 * must be assigned before framework initialisation completes, because that is when it is passed to
 * the MainView constructor.
 */
using System;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Fonts;
using Avalonia.Platform;
using Avalonia.Themes.Fluent;
using SymeVel.App.Services;
using Material.Icons.Avalonia;
using Peldevio.Ui;

namespace SymeVel.App;

public partial class SymeVelApp : Application
{
    public static string? StartupFile { get; set; }

    public MainView? MainView { get; private set; }

    public static AppBuilder Configure(AppBuilder builder) =>
        builder.WithInterFont().ConfigureFonts(fm =>
        {
            // Bundled fonts are registered under the fonts:SymeVel and fonts:Script keys.
            fm.AddFontCollection(new EmbeddedFontCollection(
                new Uri("fonts:SymeVel"), new Uri("avares://SymeVel.App/Assets/Fonts")));
            fm.AddFontCollection(new EmbeddedFontCollection(
                new Uri("fonts:Script"), new Uri("avares://SymeVel.App/Assets/Script")));
        });

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// This holds a blank instance until OnFrameworkInitializationCompleted replaces it with the
    /// loaded settings.
    /// </summary>
    public static AppSettings Settings { get; private set; } = new();

    public override void OnFrameworkInitializationCompleted()
    {
        Settings = AppSettings.Load();
        // A blank or whitespace-only author name becomes the OS user name on desktop and an empty
        // string on mobile.
        if (string.IsNullOrWhiteSpace(Settings.AuthorName))
            Settings.AuthorName = SymeVel.App.Services.Platform.Current.IsMobile ? "" : Environment.UserName;
        CompanyBranding.Initialize();
        if (Settings.CheckUpdatesOnStartup)
            _ = CompanyBranding.CheckForUpdateAsync();
        // Only the exact string "Dark" selects the dark palette. Any other value uses the company
        // palette, or Neon when that is null.
        Peldevio.Ui.Palette.Apply(this,
            Settings.Theme == "Dark" ? Peldevio.Ui.Palette.Dark : CompanyBranding.CompanyPalette() ?? Peldevio.Ui.Palette.Neon);
        PrepareFonts();
        MainView = new MainView(StartupFile);
        // On desktop the view is hosted in a MainWindow, and a single-view lifetime takes it
        // directly. Any other lifetime receives neither.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new MainWindow(MainView);
        else if (ApplicationLifetime is ISingleViewApplicationLifetime single)
            single.MainView = MainView;
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>Write all font variants once into the data folder and register them with the font resolver.</summary>
    private static void PrepareFonts()
    {
        // This copies twelve files (three faces by four styles, e.g.
        // LiberationSerif-BoldItalic.ttf) and skips any that already exist. An exception stops the
        // copying and skips adding the folder, but Install still runs.
        try
        {
            var dir = System.IO.Path.Combine(SymeVel.App.Services.Platform.Current.DataDirectory, "Schriften");
            System.IO.Directory.CreateDirectory(dir);
            string[] faces = ["Sans", "Serif", "Mono"], styles = ["Regular", "Bold", "Italic", "BoldItalic"];
            foreach (var st in styles)
                foreach (var sf in faces)
                {
                    var file = $"Liberation{sf}-{st}.ttf";
                    var dest = System.IO.Path.Combine(dir, file);
                    if (!System.IO.File.Exists(dest))
                        using (var src = AssetLoader.Open(new Uri("avares://SymeVel.App/Assets/Fonts/" + file)))
                        using (var dst = System.IO.File.Create(dest)) src.CopyTo(dst);
                }
            SymeVel.Core.Writing.SystemFontResolver.ExtraDirectories.Add(dir);
        }
        catch
        {
        }

        SymeVel.Core.Writing.SystemFontResolver.Install();
    }
}
