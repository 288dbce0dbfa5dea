/*
 * Turns a raw BGRA frame of given size and quality into bytes, and names its Format.
 */
namespace ElvaRia.Core.Interfaces;

public interface IVideoEncoder
{
    byte[] Encode(ReadOnlySpan<byte> rawBgra, int width, int height, int quality);
    string Format { get; }
}
