using System;
using System.IO;

#if WPF
namespace SymeVel.Services;
#else
namespace SymeVel.App.Services;
#endif

/// <summary>Where the app keeps its data. Portable mode (writable folder next to the exe) is preferred
/// so a copied folder feels self-contained; otherwise we fall back to %AppData%\SymeVel.</summary>
public static class AppPaths
{
    /// <summary>
    /// Lazy determines the root once, on first use, even when called from several threads.
    /// IsPortable is set only as a side effect of this, so it is meaningful only after Root has
    /// been read.
    /// </summary>
    private static readonly Lazy<string> LazyRoot = new(DetermineRoot);

    public static string Root => LazyRoot.Value;
    public static bool IsPortable { get; private set; }

    public static string SettingsFile => Path.Combine(Root, "einstellungen.json");
    public static string SignaturesDir => Ensure(Path.Combine(Root, "Unterschriften"));
    public static string CertificatesDir => Ensure(Path.Combine(Root, "Digitale-IDs"));

    /// <summary>
    /// Creation errors are swallowed, so the path is returned even if the folder could not be
    /// created.
    /// </summary>
    private static string Ensure(string dir) { try { Directory.CreateDirectory(dir); } catch { } return dir; }

    private static string DetermineRoot()
    {
#if WPF
        // Portable mode belongs to the Windows build; the app keeps its data in the user's folder.
        string exeDir = AppContext.BaseDirectory;

        // First launch after the rename: carry the data over so signatures and settings survive.

        // Portable: a folder next to the exe, as long as that folder is writable.
        string portable = Path.Combine(exeDir, "SymeVel-Daten");
        // The old folder is moved before the write probe, so any carried-over data ends up in the
        // folder that is then tested.
        AdoptLegacy(Path.Combine(exeDir, "PeldevioPDF-Daten"), portable);
        // Writability is proven with a real file write and delete, not assumed from the folder
        // existing.
        if (CanWrite(portable)) { IsPortable = true; return portable; }
#endif

        string roaming = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "SymeVel");
        AdoptLegacy(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "PeldevioPDF"), roaming);
        // The roaming folder is not probed, so a failed write there surfaces later, for example in
        // AppSettings.Save, which swallows it.
        Ensure(roaming);
        return roaming;
    }

    /// <summary>Rename leftover data one time, silently: a move within the folder, no dialog,
    /// and only when the new name doesn't already exist — never anything to the user.</summary>
    private static void AdoptLegacy(string oldDir, string newDir)
    {
        try
        {
            // An existing new folder is never overwritten. In that case the old folder stays where
            // it is.
            if (!Directory.Exists(newDir) && Directory.Exists(oldDir))
                Directory.Move(oldDir, newDir);
        }
        catch { /* fall through to a fresh folder */ }
    }

    private static bool CanWrite(string dir)
    {
        try
        {
            Directory.CreateDirectory(dir);
            string probe = Path.Combine(dir, ".schreibtest");
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
            return true;
        }
        catch { return false; }
    }
}
