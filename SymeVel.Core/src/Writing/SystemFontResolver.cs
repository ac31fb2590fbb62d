/*
 * Answers PDFsharp's font requests from .ttf and .otf files on disk. Families scans the extra
 * folders and the usual system and user font folders, groups the files by the family name
 * SkiaSharp reads from each, and keeps that result until ExtraDirectories changes in count.
 * ResolveTypeface maps a family through ResolveFamily, picks the closest face and passes its file
 * path on as the face name; GetFont later loads that file and caches its bytes.
 */
using PdfSharp.Fonts;
using SkiaSharp;

namespace SymeVel.Core.Writing;

/// <summary>
/// PDFsharp font resolver over the system's font folders and <see cref="ExtraDirectories"/>.
/// The Windows family names the documents use (Arial, Times New Roman, Courier New) fall back
/// to the metric-compatible Liberation faces when they are not installed.
/// </summary>
public sealed class SystemFontResolver : IFontResolver
{
    public static SystemFontResolver Instance { get; } = new();
    /// <summary>
    /// Adding a folder makes the next lookup rescan, because Families compares only the number of
    /// entries.
    /// </summary>
    public static List<string> ExtraDirectories { get; } = [];

    private static readonly Dictionary<string, string> Aliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Arial"] = "Liberation Sans", ["Helvetica"] = "Liberation Sans", ["sans-serif"] = "Liberation Sans",
        ["Times New Roman"] = "Liberation Serif", ["Times"] = "Liberation Serif", ["serif"] = "Liberation Serif",
        ["Courier New"] = "Liberation Mono", ["Courier"] = "Liberation Mono", ["monospace"] = "Liberation Mono",
    };

    private readonly object _sync = new();
    // family → faces (file, bold, italic)
    private Dictionary<string, List<(string File, bool Bold, bool Italic)>>? _families;
    /// <summary>
    /// ExtraDirectories count at the last scan; -1 forces the first scan.
    /// </summary>
    private int _scannedExtra = -1;
    private readonly Dictionary<string, byte[]> _data = new();

    private SystemFontResolver() { }

    /// <summary>Sets this resolver as PDFsharp's font resolver, once.</summary>
    public static void Install()
    {
        // Keeps any resolver that is already set.
        lock (Instance._sync)
            if (GlobalFontSettings.FontResolver is null) GlobalFontSettings.FontResolver = Instance;
    }

    /// <summary>The installed family that stands for <paramref name="family"/>.</summary>
    public string ResolveFamily(string family)
    {
        var fams = Families();
        // Tried in turn: the name itself, its alias, Liberation Sans, DejaVu Sans, then any
        // installed family; with no fonts found the name comes back unchanged and ResolveTypeface
        // then yields null.
        if (fams.ContainsKey(family)) return family;
        if (Aliases.TryGetValue(family, out var alias) && fams.ContainsKey(alias)) return alias;
        foreach (var fallback in new[] { "Liberation Sans", "DejaVu Sans" })
            if (fams.ContainsKey(fallback)) return fallback;
        return fams.Keys.FirstOrDefault() ?? family;
    }

    public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
    {
        if (!Families().TryGetValue(ResolveFamily(familyName), out var faces) || faces.Count == 0) return null;
        // A bold mismatch costs 2 and an italic mismatch 1, so asking for bold italic among
        // Regular (3), Italic (2) and Bold (1) picks Bold.
        var best = faces.OrderBy(f => (f.Bold != bold ? 2 : 0) + (f.Italic != italic ? 1 : 0)).First();
        // Whatever style the chosen file lacks is requested as simulated bold or italic, so the
        // Bold face above comes with simulated italic.
        return new FontResolverInfo(best.File, bold && !best.Bold, italic && !best.Italic);
    }

    public byte[]? GetFont(string faceName)
    {
        lock (_sync)
        {
            // faceName is a path from ResolveTypeface; a failed read throws and caches nothing.
            if (!_data.TryGetValue(faceName, out var bytes))
                _data[faceName] = bytes = File.ReadAllBytes(faceName);
            return bytes;
        }
    }

    private Dictionary<string, List<(string File, bool Bold, bool Italic)>> Families()
    {
        lock (_sync)
        {
            if (_families is not null && _scannedExtra == ExtraDirectories.Count) return _families;
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var dirs = new List<string>(ExtraDirectories)
            {
                "/usr/share/fonts", "/usr/local/share/fonts", Path.Combine(home, ".fonts"), Path.Combine(home, ".local/share/fonts"),
                Environment.GetFolderPath(Environment.SpecialFolder.Fonts),
            };
            var families = new Dictionary<string, List<(string, bool, bool)>>(StringComparer.OrdinalIgnoreCase);
            // Missing folders and empty paths are skipped, and subfolders are searched too.
            foreach (var dir in dirs.Where(d => d.Length > 0 && Directory.Exists(d)))
                foreach (var file in Directory.EnumerateFiles(dir, "*.*", SearchOption.AllDirectories)
                             .Where(f => f.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".otf", StringComparison.OrdinalIgnoreCase)))
                {
                    using var face = SKTypeface.FromFile(file);
                    if (face is null) continue;
                    if (!families.TryGetValue(face.FamilyName, out var list)) families[face.FamilyName] = list = [];
                    // A weight of 600 or more counts as bold; any slant other than upright,
                    // oblique included, counts as italic.
                    list.Add((file, face.FontWeight >= (int)SKFontStyleWeight.SemiBold, face.FontSlant != SKFontStyleSlant.Upright));
                }
            _scannedExtra = ExtraDirectories.Count;
            return _families = families;
        }
    }
}
