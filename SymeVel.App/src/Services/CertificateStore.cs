using System.Security.Cryptography.X509Certificates;
using SymeVel.Core.Signatures;

namespace SymeVel.App.Services;

/// <summary>Digitale IDs (PFX mit Kennwort) im Datenordner von SymeVel.</summary>
public static class CertificateStore
{
    public static string Directory => Path.Combine(Platform.Current.DataDirectory, "Digitale-IDs");

    /// <summary>Full paths of the stored IDs (.pfx and .p12), sorted by file name.</summary>
    public static List<string> List()
    {
        if (!System.IO.Directory.Exists(Directory)) return new List<string>();
        return System.IO.Directory.EnumerateFiles(Directory)
            .Where(f => f.EndsWith(".pfx", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".p12", StringComparison.OrdinalIgnoreCase))
            .OrderBy(f => Path.GetFileName(f), StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>Opens a stored ID; a wrong password throws.</summary>
    public static X509Certificate2 Load(string path, string password) => CertificateService.LoadPfx(path, password);
}

/// <summary>Creates a personal self-signed ID and stores it as a password-protected PFX.</summary>
public static class SelfSignedCertificate
{
    public static X509Certificate2 Create(string pfxPath, string password, string name, string? email, string? organization, int years) =>
        CertificateService.CreateSelfSigned(name, email ?? "", organization ?? "", years, password, pfxPath);
}
