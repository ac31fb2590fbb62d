/*
 * Creates a self-signed certificate in a temporary PFX, signs a one-page PDF through a session's
 * save options, and checks what SignatureVerifier reports for the signed bytes and for the same
 * bytes with data appended. Each test instance owns its own temporary folder, and Dispose deletes
 * it recursively. Verify opens the bytes in a fresh session only to read the signature fields it
 * passes on.
 */
using System.Security.Cryptography;
using SymeVel.Core.Model;
using SymeVel.Core.Session;
using SymeVel.Core.Signatures;
using SymeVel.Core.Writing;
using Xunit;

namespace SymeVel.Tests;

public class SignatureTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("symevel-sig").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void SelfSignedIdSignsAndVerifierSeesLaterChanges()
    {
        var pfx = Path.Combine(_dir, "id.pfx");
        CertificateService.CreateSelfSigned("Erika Muster", "erika@example.org", "Muster GmbH", 1, "pass123", pfx);
        using var cert = CertificateService.LoadPfx(pfx, "pass123");
        // A wrong password must fail at load time, so the PFX written by CreateSelfSigned really
        // is password-protected.
        Assert.Throws<CryptographicException>(() => CertificateService.LoadPfx(pfx, "falsch"));

        using var s = PdfSession.FromBytes(TestPdf.WithText("Vertrag"), "vertrag.pdf");
        var signed = s.WriteToBytes(new SaveOptions
        {
            Signature = new SignatureRequest { Certificate = cert, Reason = "Freigabe", Page = s.Pages[0], Bounds = new RectD(72, 600, 200, 60) },
        });
        var check = Verify(signed).Single();
        // A self-made certificate counts as valid but untrusted, not plain valid.
        Assert.Equal(SignatureStatus.ValidUntrusted, check.Status);
        Assert.Contains("Erika Muster", check.Signer);

        // An incremental update appended after signing.
        var changed = signed.Concat("\n% nachträgliche Änderung\n"u8.ToArray()).ToArray();
        // The appended comment lies after the signed bytes; the verifier must report this as a
        // change rather than as an intact or broken signature.
        Assert.Equal(SignatureStatus.ModifiedAfterSigning, Verify(changed).Single().Status);
    }

    private static List<SignatureCheck> Verify(byte[] pdf)
    {
        using var s = PdfSession.FromBytes(pdf, "x.pdf");
        // The verifier takes both the raw file bytes and the signatures the renderer parsed from
        // that same file.
        return SignatureVerifier.Verify(pdf, s.Primary.Renderer.GetSignatures());
    }
}
