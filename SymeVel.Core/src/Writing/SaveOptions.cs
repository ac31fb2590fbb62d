using SymeVel.Core.Model;

namespace SymeVel.Core.Writing;

/// <summary>Speichern-Optionen.</summary>
public sealed class SaveOptions
{
    /// <summary>Formularfelder flach rendern (Widget-Inhalt als Seiteninhalt einbrennen, Annots entfernen).</summary>
    public bool Flatten { get; set; }

    /// <summary>Optional andere Reihenfolge/Auswahl (Extrahieren).</summary>
    public IReadOnlyList<PageEntry>? Pages { get; set; }

    /// <summary>Feldwerte NICHT in das Zieldokument schreiben (ignoriere DocumentEdits.FormValues;
    /// laufende Widget-Erzeugung/-Löschung trotzdem aktiv). Dient dem Draw-Save, das Werte über die
    /// Session (mit Echtzeit-Unterstützung) setzt.</summary>
    public bool SkipFieldValues { get; set; }

    /// <summary>Verschlüsselung/Rechte (null = keine Änderung; Unlock = unverschlüsselt speichern).</summary>
    public SecurityOptions? Security { get; set; }

    /// <summary>Digitale Signatur (PDF 32000-1 §12.8) mit X509-Zertifikat (PKCS#7-Detached).</summary>
    public SignatureRequest? Signature { get; set; }

    /// <summary>Embedded Files (Container-/Datei-Anhänge) mit übernehmen (Default: true).</summary>
    public bool EmbedObjects { get; set; } = true;
}

/// <summary>Anforderung für eine digitale Signatur beim Speichern.</summary>
public sealed class SignatureRequest
{
    /// <summary>Privat-Schlüssel-fähiges X509-Zertifikat (nach dem Abschluss des Speicherns entsorgen).</summary>
    public required System.Security.Cryptography.X509Certificates.X509Certificate2 Certificate { get; init; }

    /// <summary>
    /// The signer details default to empty strings rather than null.
    /// </summary>
    public string Reason { get; init; } = "";
    public string Location { get; init; } = "";
    public string ContactInfo { get; init; } = "";

    /// <summary>Seite der Signatur-Sichtbarkeit (null = ohne sichtbares Feld).</summary>
    public PageEntry? Page { get; init; }

    /// <summary>Rect des sichtbaren Signaturfelds; null = unsichtbar.</summary>
    public RectD? Bounds { get; init; }

    /// <summary>Bild-Inhalt der Signatur (PNG/JPEG).</summary>
    public byte[]? SignatureImage { get; init; }

    /// <summary>RFC-3161-TSA-Endpoint (null = keine Zeitstempelung).</summary>
    public Uri? TimestampServer { get; init; }
}
