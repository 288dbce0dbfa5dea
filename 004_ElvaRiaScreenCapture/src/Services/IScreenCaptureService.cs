namespace ElvaRia.ScreenCapture.Services;

public interface IScreenCaptureService
{
    int MonitorIndex { get; }

    (int Width, int Height) GetPrimarySize();

    /// <summary>The primary screen as BGRA, four bytes a pixel, rows top-down.</summary>
    (byte[] Bgra, int Width, int Height) CapturePrimary();
}
