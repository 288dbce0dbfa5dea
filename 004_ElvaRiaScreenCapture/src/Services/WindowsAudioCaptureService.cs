using NAudio.Wave;

namespace ElvaRia.ScreenCapture.Services;

/// <summary>
/// WASAPI loopback capture of what the machine plays, in its mix format. Windows only.
/// </summary>
public sealed class WindowsAudioCaptureService : IDisposable
{
    private readonly WasapiLoopbackCapture _capture = new();

    public event EventHandler<byte[]>? ChunkReady;

    public WindowsAudioCaptureService()
    {
        _capture.DataAvailable += (_, e) =>
        {
            if (e.BytesRecorded > 0)
                ChunkReady?.Invoke(this, e.Buffer.AsSpan(0, e.BytesRecorded).ToArray());
        };
    }

    public void Start() => _capture.StartRecording();

    public void Dispose()
    {
        _capture.StopRecording();
        _capture.Dispose();
    }
}
