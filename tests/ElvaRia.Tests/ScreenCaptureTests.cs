using ElvaRia.ScreenCapture.Encoders;
using SkiaSharp;

namespace ElvaRia.Tests;

public class ScreenCaptureTests
{
    [Fact]
    public void FrameThrottler_opens_one_tick_per_interval()
    {
        // 10 per second means a 100 ms interval. The second call, in the same interval, is
        // refused.
        var throttler = new FrameThrottler(10);
        Assert.True(throttler.ShouldCapture());
        Assert.False(throttler.ShouldCapture());
        Assert.InRange(throttler.MsUntilNext(), 1, 100);

        // 110 ms is past the 100 ms interval, so the next tick is open at once.
        Thread.Sleep(110);
        Assert.Equal(0, throttler.MsUntilNext());
        Assert.True(throttler.ShouldCapture());
    }

    [Fact]
    public void JpegFrameEncoder_output_decodes_to_the_given_size()
    {
        // 8x4 pixels at 4 bytes each, in BGRA order. Setting bytes 2 and 3 makes every pixel
        // opaque red.
        var bgra = new byte[8 * 4 * 4];
        for (var i = 0; i < bgra.Length; i += 4) { bgra[i + 2] = 255; bgra[i + 3] = 255; }

        var jpeg = new JpegFrameEncoder().Encode(bgra, 8, 4, 80);

        using var bitmap = SKBitmap.Decode(jpeg);
        Assert.Equal((8, 4), (bitmap.Width, bitmap.Height));
        // JPEG is lossy, so red is only checked to be near full.
        Assert.True(bitmap.GetPixel(3, 2).Red > 200);
        Assert.Equal(SKEncodedImageFormat.Jpeg, SKCodec.Create(new SKMemoryStream(jpeg)).EncodedFormat);
    }
}
