/*
 * Record of one past session with a fresh 32-hex-digit id, the peer, role, start and end times and
 * session type, plus display strings derived from the times.
 */
namespace ElvaRia.Core.Models;

public sealed class SessionHistoryEntry
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string PeerPublicId { get; set; } = "";
    public string Role { get; set; } = ""; // "controller" or "controlled"
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset EndedAt { get; set; }
    public string SessionType { get; set; } = ""; // "remote_desktop" or "file_transfer"
    public string? ThumbnailPath { get; set; }
    public string DurationDisplay
    {
        get
        {
            // Worked values: 3s gives "< 5s", 42s gives "42s", 125s gives "2m 05s" and 3725s gives
            // "1h 02m". A negative span, where EndedAt is before StartedAt, also gives "< 5s".
            var span = EndedAt - StartedAt;
            if (span.TotalSeconds < 5) return "< 5s";
            if (span.TotalMinutes < 1) return $"{(int)span.TotalSeconds}s";
            if (span.TotalHours < 1) return $"{(int)span.TotalMinutes}m {span.Seconds:D2}s";
            return $"{(int)span.TotalHours}h {span.Minutes:D2}m";
        }
    }
    public string StartedAtDisplay => StartedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm");
}
