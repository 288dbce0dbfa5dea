// Stand-in for the screen device, for machines where the GDI capture can't run: the "screen" is the
// image file named by ELVARIA_SCREEN, decoded to BGRA, or a blank 640x360 screen without one.
using ElvaRia.ScreenCapture.Services;
using SkiaSharp;

namespace ElvaRia.ScreenStandIn;

public sealed class StandInScreenCaptureService : IScreenCaptureService
{
    public const string ImageVariable = "ELVARIA_SCREEN";

    private readonly byte[] _bgra;
    private readonly int _width = 640;
    private readonly int _height = 360;

    public StandInScreenCaptureService()
    {
        var path = Environment.GetEnvironmentVariable(ImageVariable);
        if (string.IsNullOrEmpty(path))
        {
            _bgra = new byte[_width * _height * 4];
            return;
        }

        using var decoded = SKBitmap.Decode(path)
            ?? throw new InvalidOperationException($"{ImageVariable}: cannot decode {path}");
        using var bitmap = decoded.Copy(SKColorType.Bgra8888);
        (_width, _height) = (bitmap.Width, bitmap.Height);
        _bgra = bitmap.Bytes;
    }

    public int MonitorIndex => 0;

    public (int Width, int Height) GetPrimarySize() => (_width, _height);

    public (byte[] Bgra, int Width, int Height) CapturePrimary() => (_bgra, _width, _height);
}
