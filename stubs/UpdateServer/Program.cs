// Stand-in for the servers SymeVel talks to, all on https://127.0.0.1:PORT/ with a self-signed
// certificate this program makes at start and writes out as PEM (trust it with SSL_CERT_FILE):
//  - the download server behind UpdateCheck.DefaultUrl / CompanyBranding.UpdateUrl:
//    download/latest.json, made from the newest file in the given folder (version from the
//    command line, size and SHA-256 computed from the file), and download/<file> itself;
//  - the company theme feed (CompanyBranding.Feed): theme/theme.json and the pack; the feed is the
//    file <folder>/theme/theme.json when one is published there, else made from the newest .zip in
//    <folder>/theme (version read from the pack's theme.json);
//  - the licence server (License, SYMEVEL_LICENSE_URL): license/... refuses every activation.
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

string? folder = null, version = null, commit = "";
int port = 8443;
string certPath = Path.Combine(Path.GetTempPath(), "symevel-stub-cert.pem");
for (int i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--folder": folder = Path.GetFullPath(args[i + 1]); break;
        case "--version": version = args[i + 1]; break;
        case "--commit": commit = args[i + 1]; break;
        case "--port": port = int.Parse(args[i + 1], CultureInfo.InvariantCulture); break;
        case "--cert": certPath = Path.GetFullPath(args[i + 1]); break;
    }
}
if (folder is null || version is null || !Directory.Exists(folder))
{
    Console.Error.WriteLine("Aufruf: UpdateServer --folder <Ordner mit dem Paket> --version <Version> [--commit <Commit>] [--port 8443] [--cert <Zertifikat.pem>]");
    return 2;
}

var baseUrl = $"https://127.0.0.1:{port}/";
using var cert = CreateCertificate(port);
File.WriteAllText(certPath, cert.ExportCertificatePem() + "\n");

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(o => o.Listen(IPAddress.Loopback, port, l => l.UseHttps(cert)));
var app = builder.Build();
app.Use(async (context, next) =>
{
    Console.WriteLine($"{context.Request.Method} {context.Request.Path}");
    await next();
});

// ---- Download server ----
app.MapGet("/download/latest.json", () =>
{
    var file = Newest(Directory.EnumerateFiles(folder));
    if (file is null) return Results.NotFound();
    var info = new FileInfo(file.FullName);
    var entry = new Dictionary<string, object>
    {
        ["name"] = "SymeVel",
        ["version"] = version,
        ["commit"] = commit,
        ["version_label"] = version,
        ["built_at"] = info.LastWriteTimeUtc.ToString("o", CultureInfo.InvariantCulture),
        ["files"] = new Dictionary<string, object>
        {
            // UpdateService.LinuxFileKey
            ["deb"] = new { url = baseUrl + "download/" + Uri.EscapeDataString(info.Name), size = info.Length, sha256 = Sha256(info.FullName) },
        },
    };
    return Results.Json(new { programs = new[] { entry } });
});
app.MapGet("/download/{name}", (string name) => ServeFile(folder, name));

// ---- Company theme feed ----
var themeFolder = Path.Combine(folder, "theme");
app.MapGet("/theme/theme.json", () =>
{
    var published = Path.Combine(themeFolder, "theme.json");
    if (File.Exists(published)) return Results.File(published, "application/json");
    var pack = Directory.Exists(themeFolder) ? Newest(Directory.EnumerateFiles(themeFolder, "*.zip")) : null;
    if (pack is null) return Results.NotFound();
    using var zip = ZipFile.OpenRead(pack.FullName);
    using var reader = new StreamReader(zip.GetEntry("theme.json")?.Open() ?? Stream.Null);
    using var doc = JsonDocument.Parse(reader.ReadToEnd() is { Length: > 0 } text ? text : "{}");
    int packVersion = doc.RootElement.TryGetProperty("version", out var v) && v.TryGetInt32(out var n) ? n : 0;
    return Results.Json(new
    {
        version = packVersion,
        pack = baseUrl + "theme/" + Uri.EscapeDataString(pack.Name),
        sha256 = Sha256(pack.FullName),
        size = pack.Length,
    });
});
app.MapGet("/theme/{name}", (string name) => ServeFile(themeFolder, name));

// ---- Licence server: refuses every activation ----
app.MapPost("/license/{**path}", () => Results.Json(
    new { code = "refused", error = "Der Lizenzserver lehnt die Aktivierung ab: Schlüssel oder Konto nicht gültig." },
    statusCode: StatusCodes.Status403Forbidden));

Console.WriteLine($"Update-Stand-in läuft auf {baseUrl}");
Console.WriteLine($"  SSL_CERT_FILE={certPath}");
Console.WriteLine($"  SYMEVEL_UPDATE_URL={baseUrl}download/latest.json");
Console.WriteLine($"  SYMEVEL_LICENSE_URL={baseUrl}license/");
Console.WriteLine($"  Firmen-Feed (PeldevioCompanyFeed): {baseUrl}");
app.Run();
return 0;

static FileInfo? Newest(IEnumerable<string> files) =>
    files.Select(f => new FileInfo(f)).OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();

static string Sha256(string path)
{
    using var stream = File.OpenRead(path);
    return Convert.ToHexStringLower(SHA256.HashData(stream));
}

static IResult ServeFile(string dir, string name)
{
    // Only files directly in the folder are served.
    var path = Path.Combine(dir, Path.GetFileName(name));
    return File.Exists(path) ? Results.File(path, "application/octet-stream", Path.GetFileName(path)) : Results.NotFound();
}

static X509Certificate2 CreateCertificate(int port)
{
    using var rsa = RSA.Create(2048);
    // The port in the name keeps the certificates of two stand-ins apart in one SSL_CERT_FILE.
    var request = new CertificateRequest($"CN=127.0.0.1 SymeVel-Stand-in {port}", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var san = new SubjectAlternativeNameBuilder();
    san.AddIpAddress(IPAddress.Loopback);
    san.AddDnsName("localhost");
    request.CertificateExtensions.Add(san.Build());
    request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
    request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false));
    request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
    using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(30));
    // Re-imported from PFX so Kestrel gets a key it can use for TLS.
    return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
}
