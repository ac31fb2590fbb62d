/*
 * Drives the update check and company branding, partly through the headless app and partly through
 * the core services. The update test points the app at two update URLs in turn. It moves HOME to a
 * temporary folder so the download lands there, and it restores HOME and SkippedUpdate in finally
 * because the settings object is shared across app starts. The dialog helpers read from and press
 * buttons in the DialogHost named "Dialogs". The palette test sets the static Theme by reflection
 * and clears it again. CompanyFeedTests runs only in a company build.
 */
using System.Security.Cryptography;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Peldevio.Ui;
using SymeVel.App;
using SymeVel.App.Services;
using SymeVel.Core.Branding;
using SymeVel.Core.Updates;
using Xunit;
using static SymeVel.Tests.AppHarness;

namespace SymeVel.Tests;

/// <summary>Updates and company branding.</summary>
public class UpdateAndBrandingTests
{
    private static DialogHost DialogsOf(MainView view) => Get<DialogHost>(view, "Dialogs");

    /// <summary>
    /// Joins every SelectableTextBlock in the dialog host with newlines, so a Contains check
    /// matches text anywhere in an open dialog.
    /// </summary>
    private static string DialogText(MainView view) =>
        string.Join("\n", DialogsOf(view).GetLogicalDescendants().OfType<SelectableTextBlock>().Select(t => t.Text));

    /// <summary>
    /// Takes the last button whose content is exactly this string, so the newest dialog's button
    /// wins. It raises ClickEvent directly instead of simulating pointer input, and Last throws if
    /// no such button exists.
    /// </summary>
    private static void Press(MainView view, string button) =>
        DialogsOf(view).GetLogicalDescendants().OfType<Button>().Last(b => b.Content as string == button)
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public void UpdateAtStartSkipManualCheckDownloadAndInstall()
    {
        string newer = ServiceTests.StandIn("SYMEVEL_TEST_NEWER_URL"), current = ServiceTests.StandIn("SYMEVEL_TEST_CURRENT_URL");
        var settings = SymeVelApp.Settings;
        // Checking is switched on and nothing is skipped, so the first start must offer the newer
        // version by itself.
        settings.CheckUpdatesOnStartup = true;
        settings.SkippedUpdate = null;
        var home = Environment.GetEnvironmentVariable("HOME");
        var tempHome = Directory.CreateTempSubdirectory("symevel-home").FullName;
        // The download lands under tempHome, where the test later expects exactly one .deb file.
        Environment.SetEnvironmentVariable("HOME", tempHome);
        try
        {
            ServiceTests.WithUpdateUrl(newer, () =>
            {
                // At start the newer version is offered, with "Überspringen"; skipping it is kept.
                var (window, view) = Start();
                Assert.True(Pump(() => DialogsOf(view).HasOpenDialog), "Beim Start wurde kein Update angeboten.");
                Assert.Contains("ist verfügbar", DialogText(view));
                Press(view, "Überspringen");
                // Waits until the update flow has finished before reading the setting it stores.
                Assert.True(Pump(() => !Get<bool>(view, "_updateRunning")));
                Assert.StartsWith("99.0.0", settings.SkippedUpdate);
                window.Close();

                // The next start stays quiet about the skipped version ...
                (window, view) = Start();
                Assert.True(Pump(() => !Get<bool>(view, "_updateRunning")));
                // The condition never holds, so this only pumps until its limit, giving a late
                // dialog time to appear before the check that none did.
                Pump(() => false, 300);
                Assert.False(DialogsOf(view).HasOpenDialog);

                // ... while "Nach Updates suchen" still offers it: download with progress, checked, handed to the system.
                var check = (Task)Call(view, "CheckUpdatesAsync", true)!;
                Assert.True(Pump(() => DialogsOf(view).HasOpenDialog));
                Press(view, "Jetzt installieren");
                // Downloading gets a much longer wait than the other steps.
                Assert.True(Pump(() => DialogText(view).Contains("geladen"), 20000), "Keine Meldung nach dem Download.");
                var installed = Assert.Single(Directory.EnumerateFiles(tempHome, "*.deb", SearchOption.AllDirectories));
                Assert.Contains(installed, DialogText(view));
                var offer = Run(() => UpdateService.CheckAsync(true))!;
                // The downloaded file's lowercase hex SHA-256 must equal the one in the offer.
                Assert.Equal(offer.Sha256, Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(installed))));
                Press(view, "OK");
                // The manual check's task ends only after the final dialog is confirmed.
                Assert.True(Pump(() => check.IsCompleted));
                window.Close();
            });

            // With the current version on offer, the manual check reports that the app is up to
            // date instead of offering an install.
            ServiceTests.WithUpdateUrl(current, () =>
            {
                var (window, view) = Start();
                Assert.True(Pump(() => !Get<bool>(view, "_updateRunning")));
                var check = (Task)Call(view, "CheckUpdatesAsync", true)!;
                Assert.True(Pump(() => DialogsOf(view).HasOpenDialog));
                Assert.Contains("auf dem neuesten Stand", DialogText(view));
                Press(view, "OK");
                Assert.True(Pump(() => check.IsCompleted));
                window.Close();
            });
        }
        finally
        {
            Environment.SetEnvironmentVariable("HOME", home);
            settings.SkippedUpdate = null;
        }
    }

    [Fact]
    public void ManifestWithoutLinuxFileOffersNothing()
    {
        const string sha = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
        // The $$ raw string keeps single braces as JSON and interpolates only {{key}}.
        string Manifest(string key) => $$"""
            { "programs": [ { "name": "SymeVel", "version": "99.0.0",
              "files": { "{{key}}": { "url": "https://example.org/p", "size": 10, "sha256": "{{sha}}" } } } ] }
            """;
        // As UpdateService reads it: the Linux package's key.
        Assert.Null(UpdateCheck.Evaluate(Manifest("exe"), "1.0.0", UpdateCheck.ProgramName, UpdateService.LinuxFileKey));
        // The same manifest under the Linux key yields an offer, because 99.0.0 is newer than
        // 1.0.0.
        Assert.NotNull(UpdateCheck.Evaluate(Manifest(UpdateService.LinuxFileKey), "1.0.0", UpdateCheck.ProgramName, UpdateService.LinuxFileKey));
    }

    [AvaloniaFact]
    public void CompanyThemeColoursBecomeThePalette()
    {
        // Without a theme there is no company palette.
        Assert.Null(CompanyBranding.CompanyPalette());
        var theme = CompanyTheme.Parse("""
            { "schema": 1, "version": 3, "company": { "id": "muster", "name": "Muster GmbH" },
              "colors": { "AccentColor": "#FF6A00", "Bg1": "#F4F4F4" } }
            """);
        var property = typeof(CompanyBranding).GetProperty(nameof(CompanyBranding.Theme))!;
        property.SetValue(null, theme);
        try
        {
            var palette = CompanyBranding.CompanyPalette()!;
            // The theme key "AccentColor" lands in the palette as "Accent", with full alpha added.
            Assert.Equal(0xFFFF6A00u, palette.Colors["Accent"].ToUInt32());
            Assert.Equal(0xFFF4F4F4u, palette.Colors["Bg1"].ToUInt32());
            // A neighbour of a mapped colour moves along with it; a light background gives light controls.
            Assert.NotEqual(Palette.Neon.Colors["Bg2"], palette.Colors["Bg2"]);
            // A light Bg1 gives the Light variant.
            Assert.Equal(Avalonia.Styling.ThemeVariant.Light, palette.Variant);
            Assert.Equal("Muster GmbH", CompanyBranding.CompanyName);
        }
        finally { property.SetValue(null, null); }
    }
}

/// <summary>The company theme feed in a company build (tests/run.sh builds the tests once more as one, configuration Company).</summary>
public class CompanyFeedTests
{
    [Fact, Trait("Build", "Company")]
    public async Task NewerPackIsCachedOnlyWhenItsSha256MatchesTheFeed()
    {
        var folder = Environment.GetEnvironmentVariable("SYMEVEL_TEST_COMPANY_FOLDER")
            ?? throw new InvalidOperationException("SYMEVEL_TEST_COMPANY_FOLDER fehlt: tests/run.sh startet den Stand-in für den Firmen-Feed.");
        Assert.True(CompanyBranding.IsCompanyBuild);
        // The cache goes to the user's local data folder: a fresh one for this test.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("symevel-data").FullName);
        // On Linux, LocalApplicationData follows the XDG_DATA_HOME set just before, so the cache
        // path is inside the fresh folder.
        var cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalvoVel", "SymeVel", "theme.zip");

        // Pack version 2 of this build's company, and the feed the company publishes for it.
        using (var zip = System.IO.Compression.ZipFile.Open(Path.Combine(folder, "theme", "pack2.zip"), System.IO.Compression.ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("theme.json").Open()))
            writer.Write($$"""{ "schema": 1, "version": 2, "company": { "id": "{{CompanyBranding.CompanyId}}", "name": "Testfirma" }, "colors": { "Accent": "#00A050" } }""");
        var pack = File.ReadAllBytes(Path.Combine(folder, "theme", "pack2.zip"));
        // Writes the feed entry for version 2, with the pack address built from Feed and the
        // pack's real size.
        void Publish(string sha) => File.WriteAllText(Path.Combine(folder, "theme", "theme.json"),
            $$"""{ "version": 2, "pack": "{{CompanyBranding.Feed}}theme/pack2.zip", "sha256": "{{sha}}", "size": {{pack.Length}} }""");

        // The hash of the pack plus one extra zero byte cannot match, so the check returns null
        // and writes no cache.
        Publish(Convert.ToHexString(SHA256.HashData([.. pack, 0])));
        Assert.Null(await CompanyBranding.CheckForUpdateAsync(TestContext.Current.CancellationToken));
        Assert.False(File.Exists(cache));

        Publish(Convert.ToHexString(SHA256.HashData(pack)));
        // With the right hash, the check returns the new version and caches the pack byte for
        // byte.
        Assert.Equal(2, await CompanyBranding.CheckForUpdateAsync(TestContext.Current.CancellationToken));
        Assert.Equal(pack, File.ReadAllBytes(cache));
    }
}
