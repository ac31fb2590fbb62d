using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
#if WPF
using System.Windows;
#endif
using SymeVel.Core.Branding;

#if WPF
namespace SymeVel.Services;
#else
namespace SymeVel.App.Services;
#endif

/// <summary>
/// Firmen-Theme von einem festen Server. Aktiv, wenn die Firmen-Edition eine Adresse mitliefert.
/// </summary>
public static class CompanyBranding
{
    private const string EmbeddedPack = "PeldevioCompanyTheme.zip";
    private const string CacheFile = "theme.zip";

    public static string CompanyId { get; } = Metadata("PeldevioCompanyId");
    public static string Feed { get; } = Metadata("PeldevioCompanyFeed");
    public static bool IsCompanyBuild => CompanyId.Length > 0 && Feed.StartsWith("https://", StringComparison.Ordinal);

    /// <summary>Das wirksame Firmen-Theme – die neuere der beiden Quellen.</summary>
    public static CompanyThemeData? Theme { get; private set; }

    /// <summary>Name der Firma aus dem Firmen-Theme; leer ohne Theme.</summary>
    public static string CompanyName => Theme?.CompanyName ?? "";

    public static string? UpdateUrl => IsCompanyBuild ? Feed + "download/latest.json" : null;

    public static void Initialize()
    {
        if (!IsCompanyBuild) return;

        // Cache and embedded pack compete by Version alone. A missing or unreadable source yields
        // null and is dropped, and if both are null Theme stays null.
        Theme = new[] { ReadCache(), ReadEmbedded() }.OfType<CompanyThemeData>().MaxBy(t => t.Version);
    }

#if WPF
    /// <summary>
    /// Lädt ein Theme und gleicht seine Farben, Brushes und Schatten an das Firmen-Theme an.
    /// </summary>
    public static ResourceDictionary LoadTheme(Uri source)
    {
        var loaded = new ResourceDictionary { Source = source };
        // Without company colours the dictionary is returned exactly as loaded.
        if (Theme is null || Theme.Colors.Count == 0) return loaded;

        // A second, separate load of the same source is the reference. Keys and original values
        // are read from it, and only the instances in loaded are changed.
        var fresh = new ResourceDictionary { Source = source };
        var keyed = new Dictionary<string, uint>();
        // Only string keys ending in "Color" with a Color value feed the map. For example
        // "AccentColor" = #FF0078D4 becomes the entry 0xFF0078D4.
        foreach (var key in fresh.Keys.OfType<string>())
        {
            if (key.EndsWith("Color", StringComparison.Ordinal)
                && fresh[key] is System.Windows.Media.Color c) keyed[key] = ToArgb(c);
        }
        var map = CompanyTheme.BuildMap(keyed, Theme.Colors);

        var colours = new List<object>();
        var done = new HashSet<object>(ReferenceEqualityComparer.Instance);
        foreach (var key in fresh.Keys.Cast<object>().ToList())
        {
            switch (fresh[key])
            {
                // The type is tested on the value in fresh, but the value replaced is the one in
                // loaded. Colour keys are replaced in the second loop below.
                case System.Windows.Media.Color: colours.Add(key); continue;
                case System.Windows.Media.Brush or System.Windows.Media.Effects.DropShadowEffect:
                    // Brushes and shadows are changed in place on the loaded instance. Recolor
                    // skips frozen ones.
                    Recolor(loaded[key], map, done);
                    break;
            }
        }
        foreach (var key in colours)
        {
            if (loaded[key] is System.Windows.Media.Color c) loaded[key] = Map(c, map);
        }

        return loaded;
    }

    /// <summary>
    /// Färbt einen nicht eingefrorenen Brush oder Schatten an Ort und Stelle um.
    /// </summary>
    private static void Recolor(object? value, IReadOnlyList<(uint A, uint B)> map, HashSet<object> done)
    {
        // The reference set maps a brush shared by several keys or drawings only once. A second
        // pass would map already mapped colours again.
        if (value is null || value is Freezable { IsFrozen: true } || !done.Add(value)) return;

        switch (value)
        {
            case System.Windows.Media.SolidColorBrush solid: solid.Color = Map(solid.Color, map); break;
            case System.Windows.Media.GradientBrush gradient:
                foreach (var stop in gradient.GradientStops)
                {
                    // Frozen stops inside an unfrozen gradient keep their colour.
                    if (!stop.IsFrozen) stop.Color = Map(stop.Color, map);
                }
                break;
            case System.Windows.Media.DrawingBrush db: RecolorDrawing(db.Drawing, map, done); break;
            case System.Windows.Media.Effects.DropShadowEffect shadow: shadow.Color = Map(shadow.Color, map); break;
        }
    }

    private static void RecolorDrawing(System.Windows.Media.Drawing drawing, IReadOnlyList<(uint A, uint B)> map, HashSet<object> done)
    {
        switch (drawing)
            {
                // Frozen groups are not descended into.
                case System.Windows.Media.DrawingGroup group when !group.IsFrozen:
                    foreach (var d in group.Children) RecolorDrawing(d, map, done);
                    break;
                case System.Windows.Media.GeometryDrawing gd:
                    Recolor(gd.Brush, map, done);
                    // A missing pen passes null, which Recolor ignores.
                    Recolor(gd.Pen?.Brush, map, done);
                    break;
            }
    }
#else
    /// <summary>
    /// Die Neon-Palette in den Farben des Firmen-Themes; <c>null</c> ohne Firmen-Theme oder ohne Farben.
    /// </summary>
    public static Peldevio.Ui.Palette? CompanyPalette()
    {
        if (Theme is null || Theme.Colors.Count == 0) return null;
        var neon = Peldevio.Ui.Palette.Neon.Colors;
        // The theme names a role by its token ("Accent") or by its colour key as the WPF themes had it ("AccentColor").
        var keyed = new Dictionary<string, uint>();
        foreach (var (key, c) in neon) { keyed[key] = ToArgb(c); keyed[key + "Color"] = ToArgb(c); }
        var map = CompanyTheme.BuildMap(keyed, Theme.Colors);
        var colors = neon.ToDictionary(p => p.Key, p => Map(p.Value, map));
        // A light company background gets the light variant of the controls.
        var bg = colors["Bg1"];
        return new(colors, (bg.R * 299 + bg.G * 587 + bg.B * 114) / 1000 > 128 ? Avalonia.Styling.ThemeVariant.Light : Avalonia.Styling.ThemeVariant.Dark);
    }
#endif

    // ---- Aktualisierung ----

    /// <summary>
    /// Prüft, ob ein neueres Theme vorliegt, und legt es im Zwischenspeicher ab. Liefert dessen Version oder
    /// <c>null</c>, wenn keines vorliegt. Wirksam wird es erst beim nächsten Start.
    /// </summary>
    public static async Task<int?> CheckForUpdateAsync(CancellationToken ct = default)
    {
        if (!IsCompanyBuild) return null;
        try
        {
            var feed = CompanyTheme.ParseFeed(await Http.GetStringAsync(Feed + "theme/theme.json", ct));
            // Only a feed version above the active theme counts. With no active theme, any version
            // above 0 counts.
            if (feed is null || feed.Version <= (Theme?.Version ?? 0)) return null;

            {
                var cached = ReadCache();
                // A cache that already holds this version or newer is reported without downloading
                // again.
                if (cached is not null && cached.Version >= feed.Version) return cached.Version;
            }

            var data = await Http.GetByteArrayAsync(feed.PackUrl, ct);
            // Size and SHA-256 hex (case ignored) must match the feed before the pack is opened.
            // Otherwise nothing is written.
            if (data.Length != feed.Size || !Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data)).Equals(feed.Sha256, StringComparison.OrdinalIgnoreCase))
                return null;

            var parsed = ReadPack(data);
            // The pack's own version and company id must match the feed and this build.
            if (parsed is null || parsed.Version != feed.Version || parsed.CompanyId != CompanyId) return null;

            foreach (var dir in CacheDirectories())
            {
                try
                {
                    Directory.CreateDirectory(dir);
                    var path = Path.Combine(dir, CacheFile);
                    var tmp = path + ".tmp";
                    // Writing to .tmp and then moving it means an interrupted write leaves the
                    // previous theme.zip untouched.
                    await File.WriteAllBytesAsync(tmp, data, ct);
                    File.Move(tmp, path, overwrite: true);
                    // The first directory that accepts the file wins and the rest are not written.
                    // If every directory fails, the result is null.
                    return feed.Version;
                }
                catch (IOException) { /* nächster Ort */ }
                catch (UnauthorizedAccessException) { /* nächster Ort */ }
            }
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException or FormatException or JsonException or InvalidDataException)
        {
            // Fehlgeschlagener Abruf: kein Update, keine Meldung.
        }
        return null;
    }

    private static IEnumerable<string> CacheDirectories()
    {
        // Portable installs try the app root first, then local application data.
        if (AppPaths.IsPortable) yield return AppPaths.Root;
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "GalvoVel", "SymeVel");
    }

    /// <summary>Höchste Version unter allen lesbaren Caches ist, was verbucht wird.</summary>
    private static CompanyThemeData? ReadCache()
    {
        CompanyThemeData? best = null;
        foreach (var dir in CacheDirectories())
        {
            try
            {
                var path = Path.Combine(dir, CacheFile);
                if (!File.Exists(path)) continue;
                var parsed = ReadPack(File.ReadAllBytes(path));
                // Packs for another company id are ignored. On equal versions the earlier
                // directory is kept.
                if (parsed is not null && parsed.CompanyId == CompanyId && (best is null || parsed.Version > best.Version))
                    best = parsed;
            }
            catch (IOException) { /* nächster Ort */ }
            catch (UnauthorizedAccessException) { /* nächster Ort */ }
        }
        return best;
    }

    /// <summary>
    /// Mitgeliefertes Theme aus der Ressource. Welches Theme gilt, entscheidet die Versionsnummer, nicht die Herkunft.
    /// </summary>
    private static CompanyThemeData? ReadEmbedded()
    {
        var assembly = Assembly.GetExecutingAssembly();
        using var stream = assembly.GetManifestResourceStream(EmbeddedPack);
        if (stream is null) return null;
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return ReadPack(buffer.ToArray());
    }

    private static CompanyThemeData? ReadPack(byte[] data)
    {
        // Packs over 40 MiB are rejected before unzipping, and theme.json over 1 MiB (uncompressed
        // length from the archive) before reading.
        if (data.Length > CompanyTheme.MaxPackSize) return null;
        try
        {
            using var zip = new ZipArchive(new MemoryStream(data), ZipArchiveMode.Read);
            var entry = zip.GetEntry("theme.json");
            if (entry is null || entry.Length > 1024 * 1024) return null;
            using var reader = new StreamReader(entry.Open());
            return CompanyTheme.Parse(reader.ReadToEnd());
        }
        catch (Exception e) when (e is InvalidDataException or FormatException or JsonException or IOException)
        {
            return null;
        }
    }

    private static string Metadata(string key) =>
        Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == key)?.Value?.Trim() ?? "";

    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        // A timeout surfaces as TaskCanceledException, which the update check swallows.
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0";
        client.DefaultRequestHeaders.UserAgent.ParseAdd("SymeVel/" + version + " (Firmen-Edition)");
        return client;
    }

#if WPF
    private static uint ToArgb(System.Windows.Media.Color c) =>
        (uint)c.A << 24 | (uint)c.R << 16 | (uint)c.G << 8 | c.B;

    private static System.Windows.Media.Color Map(System.Windows.Media.Color c, IReadOnlyList<(uint A, uint B)> map)
    {
        var argb = CompanyTheme.MapColor(ToArgb(c), map, 48);
        // This is the inverse of ToArgb. Each byte cast keeps the low 8 bits of its shift.
        return System.Windows.Media.Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
    }

    /// <summary>Gibt eine umgefärbte, eingefrorene Kopie zurück; <c>null</c> bei anderen Brush-Arten.</summary>
    private static System.Windows.Media.Brush? MapBrush(System.Windows.Media.Brush brush, IReadOnlyList<(uint A, uint B)> map)
    {
        switch (brush)
        {
            case System.Windows.Media.SolidColorBrush solid:
                var copy = new System.Windows.Media.SolidColorBrush(Map(solid.Color, map)) { Opacity = solid.Opacity };
                copy.Freeze();
                return copy;
            case System.Windows.Media.GradientBrush gradient:
                var g = gradient.Clone();
                foreach (var stop in g.GradientStops) stop.Color = Map(stop.Color, map);
                g.Freeze();
                return g;
            case System.Windows.Media.DrawingBrush drawingBrush:
                var img = drawingBrush.Clone();
                MapDrawing(img.Drawing, map);
                img.Freeze();
                return img;
            default: return null;
        }
    }

    private static void MapDrawing(System.Windows.Media.Drawing drawing, IReadOnlyList<(uint A, uint B)> map)
    {
        switch (drawing)
        {
            case System.Windows.Media.DrawingGroup group:
                foreach (var d in group.Children) MapDrawing(d, map);
                break;
            case System.Windows.Media.GeometryDrawing gd:
                if (gd.Brush is not null) gd.Brush = MapBrush(gd.Brush, map) ?? gd.Brush;
                if (gd.Pen?.Brush is not null) gd.Pen.Brush = MapBrush(gd.Pen.Brush, map) ?? gd.Pen.Brush;
                break;
        }
    }

    /// <summary>Gibt eine umgefärbte, eingefrorene Kopie eines Schattens zurück.</summary>
    private static System.Windows.Media.Effects.DropShadowEffect MapEffect(System.Windows.Media.Effects.DropShadowEffect e, IReadOnlyList<(uint A, uint B)> map)
    {
        var copy = e.Clone();
        copy.Color = Map(e.Color, map);
        copy.Freeze();
        return copy;
    }
#else
    private static uint ToArgb(Avalonia.Media.Color c) => c.ToUInt32();

    private static Avalonia.Media.Color Map(Avalonia.Media.Color c, IReadOnlyList<(uint A, uint B)> map) =>
        Avalonia.Media.Color.FromUInt32(CompanyTheme.MapColor(ToArgb(c), map, 48));
#endif
}
