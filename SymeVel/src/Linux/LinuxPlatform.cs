/*
 * Copies an update package into the user's download folder and tries to open it in a graphical
 * package installer, returning a German message for the user. The folder comes from xdg-user-dir,
 * falling back to ~/Downloads. If no installer is found on PATH, the folder is opened and the
 * message gives manual apt instructions instead.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SymeVel.App.Services;

namespace SymeVel.Linux;

internal sealed class LinuxPlatform : DesktopPlatform
{
    public override async Task<string> InstallUpdateAsync(string file)
    {
        var downloads = DownloadDirectory();
        Directory.CreateDirectory(downloads);
        var target = Path.Combine(downloads, Path.GetFileName(file));
        File.Copy(file, target, overwrite: true);

        // Candidates are tried in order and the first one found wins; only gnome-software takes
        // the --local-filename option before the path.
        foreach (var command in new[] { "gnome-software", "plasma-discover", "gdebi-gtk" })
        {
            if (await TryStartAsync(command, command == "gnome-software" ? $"--local-filename \"{target}\"" : $"\"{target}\""))
                return $"Die neue Version wurde nach {target} geladen und die Paketinstallation geöffnet.\n\nNach der Installation SymeVel neu starten.";
        }

        // The result is ignored, so the fallback message is returned even if no file manager
        // opens.
        await TryStartAsync("xdg-open", $"\"{downloads}\"");
        return $"Die neue Version wurde nach {target} geladen.\n\nInstallation per Doppelklick im Dateimanager oder im Terminal:\nsudo apt install \"{target}\"\n\nDanach SymeVel neu starten.";
    }

    private static string DownloadDirectory()
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo("xdg-user-dir", "DOWNLOAD") { RedirectStandardOutput = true, UseShellExecute = false });
            var path = process?.StandardOutput.ReadToEnd().Trim();
            process?.WaitForExit(2000);
            // An empty answer or a folder that does not exist falls through to the home-directory
            // default.
            if (!string.IsNullOrEmpty(path) && Directory.Exists(path)) return path;
        }
        catch { }
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    }

    private static async Task<bool> TryStartAsync(string exe, string args)
    {
        try
        {
            // Searches each PATH entry for the file, e.g. "/usr/bin:/bin" checks
            // /usr/bin/xdg-open, then /bin/xdg-open; an unset PATH or no match yields null.
            var executable = Environment.GetEnvironmentVariable("PATH")?.Split(':').Select(path => Path.Combine(path, exe)).FirstOrDefault(File.Exists);
            if (executable is null) return false;
            Process.Start(new ProcessStartInfo(executable, args) { UseShellExecute = false });
            // True only means the start call did not throw; the started program's exit status is
            // never checked.
            await Task.Delay(300);
            return true;
        }
        catch { return false; }
    }
}
