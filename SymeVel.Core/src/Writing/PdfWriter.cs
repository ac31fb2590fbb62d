/*
 * Writes whole PDF documents as byte arrays with PdfSharp: empty documents of equal page size, one
 * A4 page per scanned image, and signed copies of an existing PDF. DigitalSigner opens the input
 * in modify mode, sets up PdfSharp's signature handler with an optional visible box drawn by
 * SignatureAppearance, applies the requested security and saves. The image and signing paths call
 * SystemFontResolver.Install before anything is drawn.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using SymeVel.Core.Model;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Annotations;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Signatures;

namespace SymeVel.Core.Writing;

// ------------------------------------------------------------
//   BlankPdf – leeres Dokument aus Seitengeometrien
// ------------------------------------------------------------

public static class BlankPdf
{
    public static byte[] Create(int pages, double width, double height)
    {
        var doc = new PdfDocument();
        doc.Info.Creator = "SymeVel";
        // At least one page is created, even for a count of 0 or less.
        for (int i = 0; i < Math.Max(1, pages); i++)
        {
            var p = doc.AddPage();
            p.Width = XUnit.FromPoint(width);
            p.Height = XUnit.FromPoint(height);
        }
        using var ms = new MemoryStream();
        // The false argument keeps the memory stream open so ToArray can read it afterwards.
        doc.Save(ms, false);
        return ms.ToArray();
    }
}

public static class ImagePdf
{
    /// <summary>Erstellt ein PDF mit je einer A4-Seite pro Bild (Kamera-Scan).</summary>
    public static byte[] Create(IEnumerable<byte[]> images, double margin = 18)
    {
        SystemFontResolver.Install();   // PdfSharp-XGraphics benötigt den Font-Resolver auch für Bildseiten
        var doc = new PdfDocument();
        doc.Info.Creator = "SymeVel";
        foreach (var raw in images)
        {
            using var ms = new MemoryStream(raw);
            using var item = XImage.FromStream(ms);
            double w = item.PointWidth, h = item.PointHeight;
            // Only an image wider than tall gets a landscape page; square images get portrait.
            bool land = w > h;
            double pageW = land ? 841.89 : 595.28, pageH = land ? 595.28 : 841.89;
            var page = doc.AddPage();
            page.Width = XUnit.FromPoint(pageW);
            page.Height = XUnit.FromPoint(pageH);
            // Fits the image inside the margins and centres it: a 1000×800 point image on
            // landscape A4 gives k = min(805.89/1000, 559.28/800) ≈ 0.699, drawn about 699 × 559
            // points.
            double k = Math.Min((pageW - 2 * margin) / w, (pageH - 2 * margin) / h);
            k = Math.Min(k, 1);                         // nicht hochskalieren
            double dw = w * k, dh = h * k;
            using var gfx = XGraphics.FromPdfPage(page);
            gfx.DrawImage(item, (pageW - dw) / 2, (pageH - dh) / 2, dw, dh);
        }
        using var outStream = new MemoryStream();
        doc.Save(outStream, false);
        return outStream.ToArray();
    }
}

// ------------------------------------------------------------
//   Digitale Signatur (PdfSharp 6.2, PdfSharpDefaultSigner)
// ------------------------------------------------------------

public static class DigitalSigner
{
    public static byte[] Sign(byte[] pdf, SignatureRequest req, int pageIndex, PageGeometry? geometry, SecurityOptions? security = null)
    {
        SystemFontResolver.Install();   // Signaturfeld-Darstellung rendert Text → Font-Resolver nötig
        // Checked before the PDF is opened, so nothing is parsed when signing cannot succeed.
        if (!req.Certificate.HasPrivateKey)
            throw new InvalidOperationException("Zum Zertifikat ist kein privater Schlüssel verfügbar – damit kann nicht signiert werden.");

        var doc = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Modify);

        XRect rect = new(0, 0, 0, 0);
        IAnnotationAppearanceHandler? appearance = null;
        // A visible box needs a page index of 0 or more, Bounds and a geometry; otherwise the
        // signature has a zero rectangle and no appearance handler, and PageIndex is clamped to 0.
        if (pageIndex >= 0 && req.Bounds is { } rectDisp && geometry is { } g)
        {
            // Bounds are in display coordinates; ToUserSpace converts them to PDF user space and
            // its Left and Bottom become the rectangle's origin.
            var pb = g.ToUserSpace(rectDisp);
            rect = new XRect(pb.Left, pb.Bottom, pb.Width, pb.Height);
            appearance = new SignatureAppearance(req);
        }

        var options = new DigitalSignatureOptions
        {
            ContactInfo = req.ContactInfo,
            Location = req.Location,
            Reason = req.Reason,
            AppName = "SymeVel",
            PageIndex = Math.Max(0, pageIndex),
            Rectangle = rect,
            AppearanceHandler = appearance
        };
        // Signs with a SHA-256 digest; the timestamp server from the request is passed on as it
        // is.
        var signer = new PdfSharpDefaultSigner(req.Certificate,
            PdfMessageDigestType.SHA256, req.TimestampServer);
        DigitalSignatureHandler.ForDocument(doc, signer, options);
        // The security is applied in the signing save, so the signed bytes are the encrypted ones.
        SessionWriter.ApplySecurity(doc, security);

        using var ms = new MemoryStream();
        doc.Save(ms, false);
        return ms.ToArray();
    }

    public static string CommonName(X509Certificate2 cert)
    {
        var name = cert.GetNameInfo(X509NameType.SimpleName, false);
        // Falls back to the full subject string when the certificate has no usable simple name.
        return string.IsNullOrWhiteSpace(name) ? cert.Subject : name;
    }

    private sealed class SignatureAppearance : IAnnotationAppearanceHandler
    {
        private readonly SignatureRequest _req;
        public SignatureAppearance(SignatureRequest req) => _req = req;

        public void DrawAppearance(XGraphics gfx, XRect pageRect)
        {
            // Sichtbares Signaturfeld auf der Zielseite
            var pr = new XRect(0, 0, pageRect.Width, pageRect.Height);
            double w = pr.Width, h = pr.Height, fieldY = pr.Y;

            if (_req.SignatureImage is { Length: > 0 } img)
            {
                using var ms = new MemoryStream(img);
                using var xImg = XImage.FromStream(ms);
                // The image gets the top 62 % of the box, scaled to fit that band and the width,
                // and centred in it; the text block starts below it, or at the top when there is
                // no image.
                double imageH = h * 0.62;
                double kk = Math.Min(w / xImg.PointWidth, imageH / xImg.PointHeight);
                double dw = xImg.PointWidth * kk, dh = xImg.PointHeight * kk;
                gfx.DrawImage(xImg, pr.X + (w - dw) / 2, pr.Y + (imageH - dh) / 2, dw, dh);
                fieldY = pr.Y + imageH;
            }

            var lines = new List<string>
            {
                "Digital signiert von " + CommonName(_req.Certificate),
                "Datum: " + DateTime.Now.ToString("dd.MM.yyyy HH:mm")
            };
            if (!string.IsNullOrWhiteSpace(_req.Reason)) lines.Add("Grund: " + _req.Reason);
            if (!string.IsNullOrWhiteSpace(_req.Location)) lines.Add("Ort: " + _req.Location);

            // Schriftgröße aus der verfügbaren Blockhöhe (nie größer als die Breite zulässt)
            double fontSize = Math.Clamp((pr.Bottom - fieldY) / (lines.Count * 1.25), 4, 9);
            var font = PdfFonts.Create("Arial", fontSize);
            var brush = new XSolidBrush(XColor.FromArgb(30, 41, 59));
            double yLine = fieldY;
            foreach (var line in lines)
            {
                gfx.DrawString(line, font, brush,
                    new XRect(pr.X + 2, yLine, w - 4, fontSize * 1.25), XStringFormats.CenterLeft);
                yLine += fontSize * 1.25;
            }
        }
    }
}
