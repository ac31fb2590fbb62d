namespace SymeVel.Core.Signatures;

public enum SignatureStatus
{
    /// <summary>
    /// Valid is 0, so a status never assigned reads as Valid.
    /// </summary>
    Valid,           // kryptographisch gültig, Zertifikat vertraut
    ValidUntrusted,  // gültig, aber Zertifikatkette nicht vertrauenswürdig
    ModifiedAfterSigning, // Inhalt nachträglich geändert
    Invalid,         // Signatur defekt
    Unknown          // Format nicht prüfbar (z. B. nicht eingebettet)
}
