namespace SymeVel.Core.Forms;

/// Ausgabe-Orientierung für den Ziel-Satz beim manuellen Zusammenführen.
public enum PageOrientationMode
{
    /// <summary>
    /// Auto is 0, so an unset value means Auto.
    /// </summary>
    Auto,
    Portrait,
    Landscape,
}
