/*
 * Holds raw signature data as read: the contents bytes, byte range, subfilter, reason and time
 * text.
 */
namespace SymeVel.Core.Model;

public sealed class RawSignature
{
    public byte[] Contents { get; init; } = Array.Empty<byte>();
    public int[] ByteRange { get; init; } = Array.Empty<int>();
    public string SubFilter { get; init; } = "";
    public string Reason { get; init; } = "";
    public string Time { get; init; } = "";
}
