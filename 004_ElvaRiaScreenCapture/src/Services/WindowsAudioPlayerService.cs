using NAudio.Wave;

namespace ElvaRia.ScreenCapture.Services;

/// <summary>
/// Plays the peer's loopback audio (48 kHz stereo IEEE float, the usual mix format) through WASAPI.
/// Windows only.
/// </summary>
public sealed class WindowsAudioPlayerService : IDisposable
{
    private readonly BufferedWaveProvider _buffer =
        new(WaveFormat.CreateIeeeFloatWaveFormat(48000, 2)) { DiscardOnBufferOverflow = true };
    private readonly WasapiOut _output = new();

    public WindowsAudioPlayerService()
    {
        _output.Init(_buffer);
        _output.Play();
    }

    public void Enqueue(byte[] pcm) => _buffer.AddSamples(pcm, 0, pcm.Length);

    public void Stop() => _output.Stop();

    public void Dispose() => _output.Dispose();
}
