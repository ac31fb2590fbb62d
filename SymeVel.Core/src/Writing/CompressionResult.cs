/*
 * Holds the output bytes and counters from one compression pass; the size properties derive from
 * Bytes, whose length is the compressed size.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Snippets.Font;
using System.Security.Cryptography;

namespace SymeVel.Core.Writing;

/// <summary>Result of a post-save compression pass.</summary>
public sealed class CompressionResult
{
    public required byte[] Bytes { get; init; }
    public required long OriginalSize { get; init; }
    public long CompressedSize => Bytes.Length;
    public int ImagesTotal { get; init; }
    public int ImagesChanged { get; init; }
    public int StreamsRepacked { get; init; }
    public int DuplicatesRemoved { get; init; }
    public bool Improved => CompressedSize < OriginalSize;
    /// <summary>
    /// Clamped at zero when the output grew, and zero for an empty original; e.g. 1000 to 750 bytes
    /// gives 25.
    /// </summary>
    public double SavedPercent => OriginalSize > 0 ? Math.Max(0, 100.0 * (OriginalSize - CompressedSize) / OriginalSize) : 0;
}
