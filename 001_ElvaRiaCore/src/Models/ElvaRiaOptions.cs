/*
 * Settings grouped under the section name "ElvaRia": API base addresses, app version, heartbeat
 * and reconnect timing in seconds, and capture defaults taken from ProtocolConstants.
 */
using ElvaRia.Core.Constants;

namespace ElvaRia.Core.Models;

public sealed class ElvaRiaOptions
{
    public const string SectionName = "ElvaRia";

    public string[] ApiBaseUrls { get; set; } =
    {
        "https://relay-a.example",
        "https://relay-b.example"
    };

    public string AppVersion { get; set; } = "0.3.0";
    public int HeartbeatIntervalSeconds { get; set; } = 10;
    public int ReconnectDelaySeconds { get; set; } = 5;
    public int DefaultFps { get; set; } = ProtocolConstants.DefaultFps;
    public int DefaultJpegQuality { get; set; } = ProtocolConstants.DefaultJpegQuality;
}
