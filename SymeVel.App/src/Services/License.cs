using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace SymeVel.App.Services;

/// <summary>A licence as the licence server issued it for this device.</summary>
public sealed record LicenseInfo(string Key, string Company, string? Label, string? Expires, bool Valid);

/// <summary>Account sign-in failed; <see cref="Code"/> is the server's or platform's reason ("canceled", "no_account", …).</summary>
public sealed class AccountSignInException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}

/// <summary>
/// PeldevioOffice licence client. Only platforms with <see cref="Platform.RequiresLicense"/> use it.
/// Activation is decided by the licence server alone; the client makes no key and accepts only
/// what the server issues.
/// </summary>
public static class License
{
    /// <summary>Setting: the licence server's address (base URL ending in "/").</summary>
    public const string UrlVariable = "SYMEVEL_LICENSE_URL";
    private const string DefaultServer = "https://licensing.example/api/";

    /// <summary>
    /// Result of an account activation: either the licence, or, when the account holds several,
    /// the choices (reference, label, free seats) to send back with <see cref="Ticket"/>.
    /// </summary>
    public sealed record AccountActivation(LicenseInfo? Info, IReadOnlyList<(string Reference, string Label, int Free)> Options, string? Ticket);

    private static LicenseInfo? _current;

    /// <summary>The licence activated on this device, or null.</summary>
    public static LicenseInfo? Current() => _current;

    /// <summary>This device's identifier, sent with every activation.</summary>
    public static string MyDevice => _device ??= DeviceId();
    private static string? _device;

    private static Uri Server => new(Environment.GetEnvironmentVariable(UrlVariable) is { Length: > 0 } url ? url : DefaultServer);

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// The key in its canonical form "XXXXX-XXXXX-XXXXX-XXXXX-XXXXX" (letters and digits,
    /// upper case); an empty string when the text does not hold exactly 25 of them.
    /// </summary>
    public static string NormalizeKey(string text)
    {
        var chars = (text ?? "").Where(char.IsAsciiLetterOrDigit).Select(char.ToUpperInvariant).ToArray();
        if (chars.Length != 25) return "";
        return string.Join("-", Enumerable.Range(0, 5).Select(i => new string(chars, i * 5, 5)));
    }

    /// <summary>Activates this device with a product key. Throws with the server's message when refused.</summary>
    public static async Task<LicenseInfo> ActivateAsync(string key, string appVersion)
    {
        var normalized = NormalizeKey(key);
        if (normalized.Length == 0)
            throw new InvalidOperationException("Der Produktschlüssel hat nicht 25 Zeichen (5 Gruppen zu je 5).");
        using var doc = await PostAsync("activate", new { key = normalized, device = MyDevice, app = "SymeVel", version = appVersion },
            (code, message) => new InvalidOperationException(message));
        var info = ReadLicense(doc.RootElement)
            ?? throw new InvalidOperationException("Der Lizenzserver hat keine Lizenz geliefert.");
        _current = info;
        return info;
    }

    /// <summary>
    /// Activates with the GalvoVel account signed in on this device. The first call passes no
    /// previous result; when the account holds several licences, the second call passes the first
    /// result and the chosen reference.
    /// </summary>
    public static async Task<AccountActivation> ActivateWithAccountAsync(string appVersion, AccountActivation? previous, string? choice)
    {
        if (!Platform.Current.AccountSignInAvailable)
            throw new AccountSignInException("no_account", "Auf diesem Gerät ist kein GalvoVel-Konto angemeldet.");
        using var doc = await PostAsync("account/activate",
            new { device = MyDevice, app = "SymeVel", version = appVersion, ticket = previous?.Ticket, choice },
            (code, message) => new AccountSignInException(code, message));
        var root = doc.RootElement;
        if (ReadLicense(root) is { } info)
        {
            _current = info;
            return new AccountActivation(info, Array.Empty<(string, string, int)>(), null);
        }
        var options = new List<(string, string, int)>();
        if (root.TryGetProperty("options", out var list) && list.ValueKind == JsonValueKind.Array)
            foreach (var o in list.EnumerateArray())
                options.Add((Str(o, "reference"), Str(o, "label"), o.TryGetProperty("free", out var f) && f.TryGetInt32(out var n) ? n : 0));
        if (options.Count == 0)
            throw new AccountSignInException("no_license", "Zu diesem Konto gibt es keine freie PeldevioOffice-Lizenz.");
        return new AccountActivation(null, options, Str(root, "ticket"));
    }

    /// <summary>Posts to the licence server; a refusal throws the exception <paramref name="refused"/> builds from code and message.</summary>
    private static async Task<JsonDocument> PostAsync(string path, object body, Func<string, string, Exception> refused)
    {
        HttpResponseMessage response;
        try { response = await Http.PostAsJsonAsync(new Uri(Server, path), body); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            throw new InvalidOperationException("Der Lizenzserver ist nicht erreichbar. Besteht eine Internetverbindung?", e);
        }
        using (response)
        {
            var text = await response.Content.ReadAsStringAsync();
            JsonDocument? doc = null;
            try { doc = JsonDocument.Parse(text); } catch (JsonException) { }
            if (response.IsSuccessStatusCode && doc != null) return doc;
            var root = doc?.RootElement ?? default;
            var code = Str(root, "code");
            var message = Str(root, "error");
            doc?.Dispose();
            throw refused(code.Length > 0 ? code : ((int)response.StatusCode).ToString(),
                message.Length > 0 ? message : $"Die Aktivierung wurde abgelehnt ({(int)response.StatusCode}).");
        }
    }

    private static LicenseInfo? ReadLicense(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("license", out var l) || l.ValueKind != JsonValueKind.Object)
            return null;
        var expires = Str(l, "expires");
        var label = Str(l, "label");
        return new LicenseInfo(Str(l, "key"), Str(l, "company"), label.Length > 0 ? label : null, expires.Length > 0 ? expires : null,
            l.TryGetProperty("valid", out var v) && v.ValueKind == JsonValueKind.True);
    }

    /// <summary>A random identifier kept in the data folder, so it stays the same between runs.</summary>
    private static string DeviceId()
    {
        var path = Path.Combine(Platform.Current.DataDirectory, "geraet.id");
        try
        {
            if (File.Exists(path) && File.ReadAllText(path).Trim() is { Length: > 0 } known) return known;
            var id = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Platform.Current.DataDirectory);
            File.WriteAllText(path, id);
            return id;
        }
        catch (IOException) { return Guid.NewGuid().ToString("N"); }
        catch (UnauthorizedAccessException) { return Guid.NewGuid().ToString("N"); }
    }

    private static string Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? ""
            : "";
}
