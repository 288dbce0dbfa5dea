/*
 * Shared protocol numbers and names: the default capture rate and JPEG quality, the file chunk and
 * frame size limits in bytes, and the HTTP header and media-type strings.
 */
namespace ElvaRia.Core.Constants;

public static class ProtocolConstants
{
    public const int DefaultFps = 15;
    public const int DefaultJpegQuality = 75;
    /// <summary>
    /// 256 * 1024 is 262,144 bytes per file chunk.
    /// </summary>
    public const int FileChunkSize = 256 * 1024;
    public const int MaxFrameBytes = 4 * 1024 * 1024;

    public const string JsonMediaType = "application/json";
    public const string DeviceTokenHeader = "X-Device-Token";
    public const string DevicePublicIdHeader = "X-Device-Public-ID";
    public const string FrameFormatJpeg = "jpeg";
}
