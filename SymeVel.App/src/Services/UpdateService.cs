using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using SymeVel.Core.Updates;

namespace SymeVel.App.Services;

/// <summary>
/// Update-Prüfung und Download für die Linux-Fassung: liest das Manifest (<see cref="UpdateCheck"/>)
/// und lädt das angebotene Paket geprüft (Größe, SHA-256) in den Zwischenspeicher.
/// </summary>
public static class UpdateService
{
    /// <summary>Setting: another manifest address, e.g. the local stand-in in stubs/UpdateServer.</summary>
    public const string UrlVariable = "SYMEVEL_UPDATE_URL";

    /// <summary>The Linux package's entry in the manifest's <c>files</c> section.</summary>
    public const string LinuxFileKey = "deb";

    /// <summary>Version+Commit of this build, as the manifest check compares it.</summary>
    private static readonly string Informational =
        typeof(UpdateService).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? typeof(UpdateService).Assembly.GetName().Version?.ToString(3) ?? "0";

    /// <summary>The version without the commit suffix: "1.4.2+e7cd2b8" shows as "1.4.2".</summary>
    public static string DisplayVersion { get; } = UpdateCheck.SplitInformational(Informational).Version;

    /// <summary>Environment variable first, then the company feed, then the public address.</summary>
    public static string ManifestUrl =>
        Environment.GetEnvironmentVariable(UrlVariable) is { Length: > 0 } url ? url
        : CompanyBranding.UpdateUrl ?? UpdateCheck.DefaultUrl;

    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("SymeVel/" + DisplayVersion + " (Linux)");
        return client;
    }

    /// <summary>
    /// Fetches the manifest and returns the offer, or null when this build is current. A manual
    /// check reports every failure; the automatic one at start stays silent when offline.
    /// </summary>
    public static async Task<UpdateOffer?> CheckAsync(bool manual)
    {
        string json;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, ManifestUrl);
            // The manual check must see the newest manifest, not a cached copy.
            if (manual) request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
            using var response = await Http.SendAsync(request);
            response.EnsureSuccessStatusCode();
            json = await response.Content.ReadAsStringAsync();
        }
        catch (Exception e) when (!manual && e is HttpRequestException or TaskCanceledException)
        {
            return null;
        }
        return UpdateCheck.Evaluate(json, Informational, UpdateCheck.ProgramName, LinuxFileKey);
    }

    /// <summary>
    /// Loads the offered file into the cache folder and returns its path. Progress runs from 0 to 1.
    /// The file is kept only if its size and SHA-256 match the manifest.
    /// </summary>
    public static async Task<string> DownloadAsync(UpdateOffer offer, IProgress<double>? progress, CancellationToken token)
    {
        var uri = new Uri(offer.DownloadUrl);
        if (uri.Scheme != Uri.UriSchemeHttps)
            throw new InvalidOperationException("Updates werden nur über HTTPS geladen.");

        var dir = Path.Combine(Platform.Current.CacheDirectory, "updates");
        Directory.CreateDirectory(dir);
        var name = Path.GetFileName(Uri.UnescapeDataString(uri.AbsolutePath));
        if (name.Length == 0) name = $"SymeVel-{offer.Version}";
        var target = Path.Combine(dir, name);
        var part = target + ".part";

        using var response = await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        // The manifest's size is the expected total; the header is only used when it has none.
        long total = offer.Size > 0 ? offer.Size : response.Content.Headers.ContentLength ?? 0;

        long read = 0;
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        try
        {
            await using (var input = await response.Content.ReadAsStreamAsync(token))
            await using (var output = File.Create(part))
            {
                var buffer = new byte[81920];
                int n;
                while ((n = await input.ReadAsync(buffer, token)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, n), token);
                    sha.AppendData(buffer, 0, n);
                    read += n;
                    if (total > 0) progress?.Report(Math.Min(1.0, (double)read / total));
                }
            }

            if (offer.Size > 0 && read != offer.Size)
                throw new InvalidDataException($"Die Datei ist unvollständig ({read} von {offer.Size} Bytes).");
            var hash = Convert.ToHexString(sha.GetHashAndReset());
            if (!hash.Equals(offer.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Die Prüfsumme (SHA-256) der geladenen Datei stimmt nicht.");

            File.Move(part, target, overwrite: true);
        }
        catch
        {
            // A broken or cancelled download leaves nothing behind.
            try { File.Delete(part); } catch { }
            throw;
        }
        progress?.Report(1.0);
        return target;
    }
}
