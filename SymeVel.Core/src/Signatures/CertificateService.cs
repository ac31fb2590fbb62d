/*
 * Finds, creates and loads X.509 certificates for signing, and formats them for display.
 * ListPersonalCertificates reads the current user's personal store and keeps only certificates
 * that have a private key and pass CanSign. CanSign is the same key-usage test that
 * CreateSelfSigned meets by giving its certificates DigitalSignature and NonRepudiation.
 * CreateSelfSigned writes the new certificate to a PFX file and returns it reloaded through
 * LoadPfx. Created and imported certificates therefore get the same key storage flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SymeVel.Core.Signatures;

/// <summary>Arbeiten mit X.509-Zertifikaten: Anzeigenamen, selbst signierte Zertifikate erzeugen, PFX laden.</summary>
public static class CertificateService
{
    /// <summary>Alle Zertifikate mit privatem Schlüssel, die der Nutzer zum Signieren verwenden kann.</summary>
    public static List<X509Certificate2> ListPersonalCertificates()
    {
        var list = new List<X509Certificate2>();
        try
        {
            // OpenExistingOnly makes opening fail instead of creating a missing store; that
            // failure, like any other exception in this block, ends in the catch and leaves the
            // list as filled so far.
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.OpenExistingOnly | OpenFlags.ReadOnly);
            foreach (var cert in store.Certificates)
                if (cert.HasPrivateKey && CanSign(cert))
                    list.Add(cert);
        }
        catch { /* Zertifikatspeicher nicht verfügbar */ }
        // Sorted by expiry, so the certificate with the latest NotAfter comes first.
        return list.OrderByDescending(c => c.NotAfter).ToList();
    }

    public static bool CanSign(X509Certificate2 c)
    {
        foreach (var ext in c.Extensions)
        {
            // Only the first key-usage extension decides, and either signing flag is enough.
            if (ext is X509KeyUsageExtension ku)
                return (ku.KeyUsages & (X509KeyUsageFlags.NonRepudiation | X509KeyUsageFlags.DigitalSignature)) != 0;
        }
        // No key-usage extension means no restriction, so the certificate counts as usable for
        // signing.
        return true;
    }

    /// <summary>
    /// Lädt ein .pfx/.p12 mit exportierbarem Schlüssel. Außer unter macOS zuerst mit ephemeralem
    /// Schlüsselsatz; scheitert das unter Windows, wird auf den Nutzerschlüsselsatz zurückgefallen.
    /// </summary>
    public static X509Certificate2 LoadPfx(string path, string password) =>
        LoadPfx(System.IO.File.ReadAllBytes(path), password);

    public static X509Certificate2 LoadPfx(byte[] bytes, string password)
    {
        // Exportable is always set, so the private key of the returned certificate can be exported
        // again.
        var flags = X509KeyStorageFlags.Exportable;
        // EphemeralKeySet keeps the key in memory instead of persisting it; macOS is left out of
        // that flag.
        if (!OperatingSystem.IsMacOS())
            flags |= X509KeyStorageFlags.EphemeralKeySet;
        try
        {
            return new X509Certificate2(bytes, password, flags);
        }
        catch (CryptographicException) when (OperatingSystem.IsWindows())
        {
            // Only on Windows does a CryptographicException from the first attempt lead to this
            // retry with the user key set; on other platforms the exception propagates.
            return new X509Certificate2(bytes, password,
                X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.Exportable);
        }
    }

    /// <summary>Erzeugt ein neues selbst signiertes Zertifikat (RSA 3072) mit privatem Schlüssel.</summary>
    public static X509Certificate2 CreateSelfSigned(string name, string email, string organization,
                                                    int years, string password, string pfxPath)
    {
        // Only the name is required; an empty organization or email is simply left out of the
        // subject.
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Bitte einen Namen angeben.");

        // The subject is built from comma-separated parts, e.g. name "Team A, Dept" and
        // organization "Lab" give CN="Team A, Dept", O=Lab.
        var parts = new List<string> { "CN=" + Escape(name) };
        if (!string.IsNullOrWhiteSpace(organization)) parts.Add("O=" + Escape(organization));
        if (!string.IsNullOrWhiteSpace(email)) parts.Add("E=" + Escape(email));   // OID 1.2.840.113549.1.9.1

        // 3072-bit RSA key, signed with SHA-256 and PKCS#1 v1.5 padding.
        using var rsa = RSA.Create(3072);
        var req = new CertificateRequest(string.Join(", ", parts),
                                         rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Basic constraints mark the certificate as an end entity, not a CA.
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        // Critical key usage with exactly the flags that CanSign looks for, so the new certificate
        // appears in ListPersonalCertificates once it is in the store.
        req.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation, critical: true));
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new Oid("1.3.6.1.4.1.311.10.3.12"), new Oid("1.3.6.1.5.5.7.3.4") }, false));
        req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));

        // Starting five minutes in the past keeps the certificate valid at once, even for a
        // verifier whose clock runs slightly behind.
        var notBefore = DateTimeOffset.UtcNow.AddMinutes(-5);
        // The lifetime is clamped to 1–30 years: 0 becomes 1, 50 becomes 30.
        var notAfter = notBefore.AddYears(Math.Clamp(years, 1, 30));
        using var rawCert = req.CreateSelfSigned(notBefore, notAfter);

        // Als PFX speichern und mit exportierbarem Schlüssel neu laden.
        var pfx = rawCert.Export(X509ContentType.Pfx, password);
        // The target folder is created first; GetFullPath makes sure a bare file name still yields
        // a directory.
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(
            System.IO.Path.GetFullPath(pfxPath))!);
        System.IO.File.WriteAllBytes(pfxPath, pfx);
        // The reloaded copy is returned because rawCert is disposed when the method ends.
        return LoadPfx(pfx, password);
    }

    /// <summary>
    /// A value that contains a comma, an equals sign or a quote is wrapped in quotes, with inner
    /// quotes backslash-escaped, so it stays one value: a=b becomes "a=b".
    /// </summary>
    static string Escape(string s) =>
        s.Contains(',') || s.Contains('=') || s.Contains('"') ? "\"" + s.Replace("\"", "\\\"") + "\"" : s;

    public static string Describe(X509Certificate2 c)
    {
        var name = c.GetNameInfo(X509NameType.SimpleName, false);
        var issuer = c.GetNameInfo(X509NameType.SimpleName, true);
        // Equal subject and issuer names are treated as self-signed.
        bool self = c.Subject == c.Issuer;
        return $"{name}  ·  {(self ? "selbst signiert" : "ausgestellt von " + issuer)}  ·  gültig bis {c.NotAfter:dd.MM.yyyy}";
    }
}
