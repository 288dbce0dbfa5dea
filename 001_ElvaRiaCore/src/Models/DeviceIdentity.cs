namespace ElvaRia.Core.Models;

public sealed class DeviceIdentity
{
    public string DeviceId { get; set; } = "";
    public string PublicId { get; set; } = "";
    public string WsToken { get; set; } = "";
    public string TempPassword { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public DateTime RegisteredAt { get; set; }

    /// <summary>API host that issued the current token.</summary>
    public string? ApiBaseUrl { get; set; }

    /// <summary>
    /// Rust-style: when api_key is omitted, relay uses (device_id, temp_token) in the WS Hello.
    /// </summary>
    public bool UseLegacyDeviceWebSocket { get; set; }

    /// <summary>
    /// PublicId and DeviceId are always required. WsToken can be blank only when the legacy Hello
    /// is in use, because then the temp token authenticates instead.
    /// </summary>
    public bool IsValidForConnection =>
        !string.IsNullOrWhiteSpace(PublicId)
        && !string.IsNullOrWhiteSpace(DeviceId)
        && (UseLegacyDeviceWebSocket || !string.IsNullOrWhiteSpace(WsToken));
}
