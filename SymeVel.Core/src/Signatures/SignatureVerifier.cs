/*
 * Verifies PDF signatures from the raw file bytes and the signature fields already extracted into
 * RawSignature entries. Verify runs VerifyOne for each signature and turns any exception into an
 * Unknown result, so one broken signature does not stop the others. VerifyOne rebuilds the signed
 * bytes from the ByteRange and checks whether those ranges, plus the hex-string gaps between them,
 * span the whole file. It then verifies the CMS data according to the SubFilter and builds a
 * certificate chain. Finally it merges these three outcomes into one SignatureStatus.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using SymeVel.Core.Model;

namespace SymeVel.Core.Signatures;

/// <summary>Ergebnis der kryptographischen Prüfung einer Signatur.</summary>
public enum SignatureStatus
{
    Valid,              // kryptographisch gültig, Zertifikatskette vertrauenswürdig
    ValidUntrusted,     // gültig, Zertifikat aber unbekannt/nicht vertrauenswürdig (z. B. selbst signiert)
    ModifiedAfterSigning, // Signatur des Ausschnitts gültig, Datei danach geändert
    Invalid,            // Signatur ungültig: Inhalt verändert oder beschädigt
    Unknown             // Prüfung nicht möglich (unbekanntes Format)
}

public sealed class SignatureCheck
{
    /// <summary>
    /// Position of the signature in the list passed to Verify.
    /// </summary>
    public int Index { get; init; }
    public SignatureStatus Status { get; init; }
    public string Signer { get; init; } = "";
    public string Issuer { get; init; } = "";
    public DateTime? SigningTime { get; init; }
    public string Reason { get; init; } = "";
    public string SubFilter { get; init; } = "";
    public string Details { get; init; } = "";
    public X509Certificate2? Certificate { get; init; }
    /// <summary>Byte-Bereich der Signatur (inkl. Lücke) deckt das ganze Dokument ab.</summary>
    public bool CoversWholeDocument { get; init; }

    /// <summary>
    /// German label for Status; Unknown and any other value share the fallback text.
    /// </summary>
    public string StatusText => Status switch
    {
        SignatureStatus.Valid => "Gültig",
        SignatureStatus.ValidUntrusted => "Unverändert – Zertifikat nicht vertrauenswürdig",
        SignatureStatus.ModifiedAfterSigning => "Gültig, Dokument danach geändert",
        SignatureStatus.Invalid => "Ungültig – Dokument wurde verändert",
        _ => "Nicht prüfbar"
    };
}

/// <summary>
/// Prüft digitale PDF-Signaturen: signierten Byte-Bereich, CMS-Signatur und Zertifikatskette.
/// </summary>
public static class SignatureVerifier
{
    /// <summary>Prüft alle Signaturen einer Datei. Behandelt beschädigte oder unvollständige Pakete.</summary>
    public static List<SignatureCheck> Verify(byte[] file, IReadOnlyList<RawSignature> signatures)
    {
        var result = new List<SignatureCheck>();
        for (int i = 0; i < signatures.Count; i++)
        {
            try
            {
                result.Add(VerifyOne(file, signatures[i], i));
            }
            catch (Exception ex)
            {
                // A decoding or checking failure becomes an Unknown entry with the exception
                // message, and the list stays aligned with the input.
                result.Add(new SignatureCheck
                {
                    Index = i, Status = SignatureStatus.Unknown,
                    Details = ex.Message, SubFilter = signatures[i].SubFilter
                });
            }
        }
        return result;
    }

    static SignatureCheck VerifyOne(byte[] file, RawSignature sig, int index)
    {
        var br = sig.ByteRange;
        // Fewer than two offset/length pairs, or empty Contents, means the field was never filled
        // in, so the result is Unknown.
        if (br.Length < 4 || sig.Contents.Length == 0)
            return new SignatureCheck { Index = index, Status = SignatureStatus.Unknown,
                                        Details = "Unvollständige Signatur (leeres Signaturfeld?)." };

        // signierte Bereiche zusammensetzen (ByteRange aus der Datei)
        using var ms = new MemoryStream();
        // Appends each (offset, length) pair in order; an odd trailing entry is ignored. Example:
        // [0, 100, 150, 50] on a 200-byte file takes bytes 0–99 and 150–199.
        for (int i = 0; i + 1 < br.Length; i += 2)
        {
            long off = br[i], len = br[i + 1];
            // A range that reaches outside the file makes the signature Invalid, not Unknown.
            if (off < 0 || len < 0 || off + len > file.Length)
                return new SignatureCheck { Index = index, Status = SignatureStatus.Invalid,
                                            Details = "Ungültiger Byte-Bereich." };
            ms.Write(file, (int)off, (int)len);
        }
        // Whole-file coverage needs the first range to start at 0 and the last to end at the file
        // length; in the example 150 + 50 = 200.
        bool coversWhole = br[0] == 0 && (long)br[br.Length - 2] + br[br.Length - 1] == file.Length;
        // Each gap between consecutive ranges must hold only the hex-encoded Contents, in the
        // example bytes 100–149.
        for (int i = 2; coversWhole && i + 1 < br.Length; i += 2)
            coversWhole = IsHexStringGap(file, (long)br[i - 2] + br[i - 1], br[i]);

        // The DER package is cut to its declared length before decoding, which drops any padding
        // after it.
        var der = TrimDer(sig.Contents);
        // The leading slash of the PDF name is removed for comparison and for the reported
        // SubFilter.
        var sub = sig.SubFilter.TrimStart('/');
        bool cryptoOk;
        string details = "";
        SignedCms cms;

        // In this format the CMS content is embedded and is itself the SHA-1 of the signed byte
        // range.
        if (sub.Equals("adbe.pkcs7.sha1", StringComparison.OrdinalIgnoreCase))
        {
            // älteres Format: signiert ist der SHA1-Hash des Byte-Bereichs
            cms = new SignedCms();
            cms.Decode(der);
            // A failure here throws, so Verify records Unknown rather than Invalid.
            cms.CheckSignature(true);   // prüft nur die Signatur, nicht die Zertifikatskette
            // prüft, ob contentInfo der SHA1 des signierten Bereichs ist
            var h = SHA1.HashData(ms.ToArray());
            // The content may be the bare 20-byte hash or the hash behind a two-byte OCTET STRING
            // header (04 14), hence the second comparison, which skips two bytes.
            var content = cms.ContentInfo.Content;
            // PKCS#7-OCTET STRING: die Inhalte DER-encodiert (04 len hash)
            cryptoOk = content.SequenceEqual(h) ||
                       (content.Length > 2 && content.Skip(2).SequenceEqual(h));
        }
        else if (sub.Contains("x509.rsa_sha1", StringComparison.OrdinalIgnoreCase))
        {
            // This format is reported as Unknown without any check.
            return new SignatureCheck { Index = index, Status = SignatureStatus.Unknown, SubFilter = sub,
                                        Details = "Signaturformat adbe.x509.rsa_sha1 wird nicht geprüft." };
        }
        else
        {
            // Every other SubFilter is treated as a detached CMS signature whose content is the
            // concatenated ranges.
            cms = new SignedCms(new ContentInfo(ms.ToArray()), detached: true);
            cms.Decode(der);
            // Here a bad signature gives an Invalid result instead of an exception, and its
            // message goes into Details.
            try { cms.CheckSignature(true); cryptoOk = true; }
            catch (CryptographicException ex) { cryptoOk = false; details = ex.Message; }
        }

        // Only the first signer is inspected; without a signer certificate, the first certificate
        // in the package is used.
        var signer = cms.SignerInfos.Count > 0 ? cms.SignerInfos[0] : null;
        var cert = signer?.Certificate ?? cms.Certificates.Cast<X509Certificate2>().FirstOrDefault();

        // Signaturzeit: PKCS#9 im Paket, notfalls Datum im PDF-Feld
        DateTime? signingTime = null;
        if (signer != null)
        {
            // PKCS#9 signing-time attribute, converted to local time; if several are present, the
            // last one wins.
            foreach (var attr in signer.SignedAttributes)
                if (attr.Oid.Value == "1.2.840.113549.1.9.5" && attr.Values.Count > 0)
                    signingTime = new Pkcs9SigningTime(attr.Values[0].RawData).SigningTime.ToLocalTime();
        }
        // Falls back to the date string in sig.Time when the CMS carries no signing time.
        signingTime ??= ParsePdfDate(sig.Time);

        bool trusted = false;
        if (cert != null)
        {
            using var chain = new X509Chain();
            // Revocation is not checked and expired certificates are accepted, so an old signature
            // can still be trusted; the certificates in the package serve as extra chain
            // candidates.
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid;
            foreach (var c in cms.Certificates) chain.ChainPolicy.ExtraStore.Add(c);
            trusted = chain.Build(cert);
            // Chain errors are reported only when no signature error already filled Details; blank
            // and duplicate messages are dropped.
            if (!trusted && string.IsNullOrEmpty(details))
                details = string.Join("; ", chain.ChainStatus.Select(s => s.StatusInformation.Trim()).Where(s => s.Length > 0).Distinct());
        }

        // A failed crypto check gives Invalid; otherwise partial coverage gives
        // ModifiedAfterSigning whatever the trust; only full coverage separates Valid from
        // ValidUntrusted.
        var status = !cryptoOk ? SignatureStatus.Invalid
                   : coversWhole ? (trusted ? SignatureStatus.Valid : SignatureStatus.ValidUntrusted)
                   : SignatureStatus.ModifiedAfterSigning;

        return new SignatureCheck
        {
            Index = index, Status = status,
            Signer = cert?.GetNameInfo(X509NameType.SimpleName, false) ?? "",
            Issuer = cert?.GetNameInfo(X509NameType.SimpleName, true) ?? "",
            SigningTime = signingTime,
            Reason = sig.Reason,
            SubFilter = sub,
            Certificate = cert,
            CoversWholeDocument = coversWhole,
            Details = details
        };
    }

    /// <summary>Die Lücke zwischen zwei Bereichen enthält nur den Hex-String des Signaturwerts (<c>&lt;…&gt;</c>).</summary>
    static bool IsHexStringGap(byte[] file, long start, long end)
    {
        // Needs at least the two delimiter bytes, with '<' at the start of the gap and '>' just
        // before the next range.
        if (start < 0 || end - start < 2 || end > file.Length
            || file[start] != (byte)'<' || file[end - 1] != (byte)'>')
            return false;
        for (long i = start + 1; i < end - 1; i++)
        {
            byte b = file[i];
            // Inside the delimiters only hex digits and PDF whitespace (NUL, tab, LF, FF, CR,
            // space) are allowed.
            if (!char.IsAsciiHexDigit((char)b) && b is not (0x00 or 0x09 or 0x0A or 0x0C or 0x0D or 0x20))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Schneidet die Auffüllung hinter dem DER-Paket ab; die Länge kommt aus dem DER-Kopf.
    /// </summary>
    internal static byte[] TrimDer(byte[] data)
    {
        // Data that does not start with a SEQUENCE tag is returned unchanged.
        if (data.Length < 2 || data[0] != 0x30) return data;   // kein DER-SEQUENCE
        int lenByte = data[1];
        long contentLen;
        int numOctets;
        // Short form: the length byte is the content length. Long-form example: 30 82 05 10 has n
        // = 2, contentLen = 0x0510 = 1296, and total = 1 + 3 + 1296 = 1300 bytes.
        if (lenByte < 0x80) { contentLen = lenByte; numOctets = 1; }
        else
        {
            int n = lenByte & 0x7F;
            // Only long forms with 1 to 4 length bytes are read; an indefinite length (n = 0) or a
            // cut-off header leaves the data untouched.
            if (n == 0 || n > 4 || data.Length < 2 + n) return data;
            contentLen = 0;
            for (int i = 0; i < n; i++) contentLen = (contentLen << 8) | data[2 + i];
            numOctets = 1 + n;
        }
        long total = 1 + numOctets + contentLen;
        // If the declared length exceeds the buffer, nothing is trimmed.
        if (total <= 0 || total > data.Length) return data;
        return data[..(int)total];
    }

    /// <summary>PDF-Datum "D:YYYYMMDDHHmmSS+HH'mm'" → DateTime, Zeitzonenangabe wird ignoriert (best effort).</summary>
    internal static DateTime? ParsePdfDate(string? s)
    {
        // At least YYYYMMDD is required; missing hour, minute or second default to 0, and any
        // timezone suffix is ignored, so "D:YYYYMMDDHH" gives minute and second 0.
        if (string.IsNullOrEmpty(s)) return null;
        s = s.Trim();
        if (s.StartsWith("D:")) s = s[2..];
        if (s.Length < 8) return null;
        try
        {
            int year = int.Parse(s[..4]);
            int month = s.Length >= 6 ? int.Parse(s.Substring(4, 2)) : 1;
            int day = s.Length >= 8 ? int.Parse(s.Substring(6, 2)) : 1;
            int hour = s.Length >= 10 ? int.Parse(s.Substring(8, 2)) : 0;
            int minute = s.Length >= 12 ? int.Parse(s.Substring(10, 2)) : 0;
            int second = s.Length >= 14 ? int.Parse(s.Substring(12, 2)) : 0;
            // Non-numeric fields or out-of-range values throw and end as null through the catch.
            return new DateTime(year, month, day, hour, minute, second);
        }
        catch { return null; }
    }
}
