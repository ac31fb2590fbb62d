/*
 * Output compression choices, ordered from lossless to most aggressive.
 */
namespace SymeVel.Core.Writing;

public enum CompressionLevel
{
    Lossless,   // verlustfrei
    High,
    Balanced,
    Smallest
}
