using ElvaRia.Core.Constants;
using ElvaRia.Core.Interfaces;
using ElvaRia.ScreenCapture.Services;
using SkiaSharp;

namespace ElvaRia.ScreenCapture.Encoders;

public sealed class JpegFrameEncoder : IVideoEncoder
{
    public string Format => ProtocolConstants.FrameFormatJpeg;

    public byte[] Encode(ReadOnlySpan<byte> rawBgra, int width, int height, int quality)
    {
        var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Opaque);
        using var image = SKImage.FromPixelCopy(info, rawBgra, width * 4);
        using var data = image.Encode(SKEncodedImageFormat.Jpeg, quality);
        return data.ToArray();
    }

    /// <summary>Captures the primary screen and encodes it as JPEG.</summary>
    public static byte[] CaptureAndEncode(IScreenCaptureService capture, int quality)
    {
        var (bgra, width, height) = capture.CapturePrimary();
        return new JpegFrameEncoder().Encode(bgra, width, height, quality);
    }
}
