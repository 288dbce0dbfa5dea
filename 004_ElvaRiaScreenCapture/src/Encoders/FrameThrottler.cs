using System.Diagnostics;

namespace ElvaRia.ScreenCapture.Encoders;

/// <summary>
/// Caps captures at fps: a tick opens once every 1000/fps ms.
/// </summary>
public sealed class FrameThrottler
{
    private readonly double _intervalMs;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private double _nextMs;

    public FrameThrottler(int fps)
    {
        _intervalMs = 1000.0 / fps;
    }

    /// <summary>Milliseconds until the next tick opens; 0 when it is open.</summary>
    public int MsUntilNext() =>
        (int)Math.Max(0, Math.Ceiling(_nextMs - _clock.Elapsed.TotalMilliseconds));

    /// <summary>True once per tick; the next tick opens one interval later.</summary>
    public bool ShouldCapture()
    {
        var now = _clock.Elapsed.TotalMilliseconds;
        if (now < _nextMs) return false;
        _nextMs = now + _intervalMs;
        return true;
    }
}
