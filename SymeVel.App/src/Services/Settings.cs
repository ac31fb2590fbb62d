/*
 * Persists the application's preferences as indented JSON in a file under
 * Platform.Current.DataDirectory, and keeps a most-recent-first list of opened files. Load builds
 * one AppSettings instance from that file. Callers change its properties and call Save, which
 * AddRecent also calls after each list change. Load and Save swallow every exception: a missing,
 * unreadable or malformed file yields defaults, and a failed write leaves the values in memory
 * only.
 */
using System.Text.Json;

namespace SymeVel.App.Services;

public sealed class AppSettings
{
    public string Theme { get; set; } = "Neon";
    public bool LightCanvas { get; set; } = false;
    public bool CheckUpdatesOnStartup { get; set; } = true;
    public bool EmbedObjects { get; set; } = true;
    public bool HighlightFields { get; set; } = true;
    public bool ShowSidebar { get; set; } = true;
    public bool ShowProperties { get; set; } = true;
    public List<RecentFile> Recent { get; set; } = new();

    // Defaults for new objects
    public string TextFont { get; set; } = "Arial";
    public double TextSize { get; set; } = 12;
    public uint TextColor { get; set; } = 0x111827;
    public uint InkColor { get; set; } = 0x16348C;
    public double InkWidth { get; set; } = 2;
    public uint ShapeColor { get; set; } = 0xE11D48;
    public double ShapeWidth { get; set; } = 2;
    public uint HighlightColor { get; set; } = 0xFFE500;
    public uint SignatureColor { get; set; } = 0x16348C;    // visual signature stroke (blue)

    // Signing prefills
    public string AuthorName { get; set; } = "";
    public string? LastCertificateFile { get; set; }
    public string LastSignReason { get; set; } = "";
    public string LastSignLocation { get; set; } = "";
    public string? SkippedUpdate { get; set; }

    public bool WindowMaximized { get; set; } = false;
    public double WindowWidth { get; set; } = 1360;
    public double WindowHeight { get; set; } = 860;

    private static string FilePath => Path.Combine(Platform.Current.DataDirectory, "einstellungen.json");

    /// <summary>
    /// AllowNamedFloatingPointLiterals lets double properties such as TextSize or WindowWidth
    /// round-trip NaN and Infinity, which default options refuse to write or read.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals
    };

    public static AppSettings Load()
    {
        try
        {
            // A JSON null literal deserializes to null, and the ?? turns that into a fresh default
            // instance.
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Options) ?? new AppSettings();
        }
        catch { }
        return new AppSettings();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Platform.Current.DataDirectory);
            var tmp = FilePath + ".tmp";
            // The JSON is written to a .tmp sibling first and then moved over the real file, so an
            // interrupted write leaves the previous settings file intact.
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, Options));
            File.Move(tmp, FilePath, overwrite: true);
        }
        catch { }
    }

    public void AddRecent(RecentFile file)
    {
        // Drops any older entry for the same document before re-inserting it at the front. Entries
        // match by ordinal path when a path is known, or by equal bookmark, or, for path-less
        // entries, by the same location and name.
        Recent.RemoveAll(r => (file.Path != null && string.Equals(r.Path, file.Path, StringComparison.Ordinal))
            || (file.Bookmark != null && r.Bookmark == file.Bookmark)
            || (file.Path == null && file.Location != null && r.Location == file.Location && r.Name == file.Name));
        file.OpenedAt = DateTime.Now;
        Recent.Insert(0, file);
        // Caps the list at 15: with 16 entries after the insert, RemoveRange(15, 1) drops the
        // oldest.
        if (Recent.Count > 15) Recent.RemoveRange(15, Recent.Count - 15);
        Save();
    }
}

public sealed class RecentFile
{
    public string Name { get; set; } = "";
    public string? Path { get; set; }
    /// Security-scoped bookmark (base64) for sandboxed builds.
    public string? Bookmark { get; set; }
    public string? Location { get; set; }
    public DateTime OpenedAt { get; set; }
}
