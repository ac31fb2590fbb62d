using System.Diagnostics;
using System.Runtime.InteropServices;

namespace SymeVel.App.Services;

/// <summary>
/// What differs between the systems SymeVel runs on: folders, licence, updates and opening
/// links. The launcher sets <see cref="Current"/> before the Avalonia app starts.
/// </summary>
public abstract class Platform
{
    public static Platform Current { get; set; } = null!;

    /// <summary>Shown after the version in the About page.</summary>
    public abstract string Name { get; }
    public abstract bool IsMobile { get; }
    /// <summary>Settings, signatures, digital IDs and fonts.</summary>
    public abstract string DataDirectory { get; }
    /// <summary>Working copies of documents that have no local path.</summary>
    public abstract string CacheDirectory { get; }
    public abstract string DeviceName { get; }
    /// <summary>Only platforms with this set need a PeldevioOffice licence.</summary>
    public abstract bool RequiresLicense { get; }
    public abstract bool AccountSignInAvailable { get; }
    /// <summary>Updates are installed from the store, so <see cref="OpenStore"/> is used instead of a download.</summary>
    public abstract bool UpdatesViaStore { get; }

    public abstract void OpenUrl(string url);
    public abstract void OpenStore();
    /// <summary>Hands a downloaded update to the system and returns the hint shown to the user.</summary>
    public abstract Task<string> InstallUpdateAsync(string file);
}

/// <summary>Linux and other desktops: no licence, updates as a downloaded package, data in the user's folder.</summary>
public abstract class DesktopPlatform : Platform
{
    public override string Name => RuntimeInformation.OSDescription;
    public override bool IsMobile => false;
    // Portable folder next to the program when it is writable, else the user's application data folder.
    public override string DataDirectory => AppPaths.Root;
    public override string CacheDirectory => Path.Combine(Path.GetTempPath(), "SymeVel-" + Environment.UserName);
    public override string DeviceName => Environment.MachineName;
    public override bool RequiresLicense => false;
    public override bool AccountSignInAvailable => false;
    public override bool UpdatesViaStore => false;

    public override void OpenUrl(string url)
    {
        // A missing xdg-open only means the link does not open.
        try { Process.Start(new ProcessStartInfo("xdg-open") { ArgumentList = { url }, UseShellExecute = false }); }
        catch { }
    }

    // Desktop builds have no store; UpdatesViaStore is false, so this is never reached.
    public override void OpenStore() { }
}
