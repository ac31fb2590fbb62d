using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SymeVel.Services;

/// <summary>Everything the app remembers between runs — window geometry, the editing defaults and the
/// most-recent-file list.</summary>
public sealed class AppSettings
{
    public double WindowLeft { get; set; } = double.NaN;        // NaN = centred on first start
    public double WindowTop { get; set; } = double.NaN;
    public double WindowWidth { get; set; } = 1480;
    public double WindowHeight { get; set; } = 920;
    public bool WindowMaximized { get; set; }
    public bool EmbedObjects { get; set; } = true;
    public bool HighlightFields { get; set; } = true;
    public bool ShowSidebar { get; set; } = true;
    public bool ShowProperties { get; set; } = true;
    public bool LightCanvas { get; set; }
    public string Theme { get; set; } = "Neon";

    /// <summary>Digital-ID dialog — remembered certificate thumbprint, pre-selecting it the next time
    /// the dialog opens.</summary>
    public string? LastCertificateThumbprint { get; set; }

    // Defaults and the clicked look for NEW objects — settable via Properties / Format / Settings.
    public string TextFont { get; set; } = "Arial";
    public double TextSize { get; set; } = 12;
    public uint TextColor { get; set; } = 0x111827;
    public uint InkColor { get; set; } = 0x16348C;
    public double InkWidth { get; set; } = 2;
    public uint ShapeColor { get; set; } = 0xE11D48;
    public double ShapeWidth { get; set; } = 2;
    public uint HighlightColor { get; set; } = 0xFFE500;

    /// <summary>Seals and signing objects — the image/signature placement, a signature field's placement
    /// and a certification seal. Kept apart from <see cref="InkColor"/> so signing blue never leaks into
    /// whatever you draw next.</summary>
    public uint SignatureColor { get; set; } = 0x16348C;   // = ink blue
    /// <summary>
    /// The default comes from the Windows user name when the object is constructed. A value in the
    /// settings file overrides it.
    /// </summary>
    public string AuthorName { get; set; } = Environment.UserName;
    public string LastSignReason { get; set; } = "";       // Unterzeichnen reason, reused next time
    public string LastSignLocation { get; set; } = "";     // Unterzeichnen location, reused next time

    /// <summary>
    /// The most recent file is first, with at most 12 entries and no duplicates, compared ignoring
    /// case.
    /// </summary>
    public List<string> RecentFiles { get; set; } = [];

    public static AppSettings Load()
    {
        try
        {
            // AllowNamedFloatingPointLiterals is required to read back the NaN window position.
            // Without it the load throws and every setting falls back to its default.
            if (File.Exists(AppPaths.SettingsFile))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(AppPaths.SettingsFile),
                    new JsonSerializerOptions { NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals }) ?? new();
        }
        catch { /* corrupt settings shouldn't keep the app from starting */ }
        // A missing file, an unreadable file or a file containing JSON null all yield defaults.
        return new();
    }

    public void Save()
    {
        try
        {
            // Errors are swallowed, so a failed write means settings silently don't persist.
            File.WriteAllText(AppPaths.SettingsFile, JsonSerializer.Serialize(this, new JsonSerializerOptions
            {
                WriteIndented = true,
                NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals   // NaN geometry before first show
            }));
        }
        catch { }
    }

    public void AddRecent(string path)
    {
        // The path is removed first so a reopened file moves to the top instead of appearing
        // twice.
        RecentFiles.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        RecentFiles.Insert(0, path);
        // For example, 13 entries give RemoveRange(12, 1), which drops the oldest one.
        if (RecentFiles.Count > 12) RecentFiles.RemoveRange(12, RecentFiles.Count - 12);
        // Every AddRecent rewrites the whole settings file.
        Save();
    }
}
