using System.Text.Json.Serialization;

namespace ElvaRia.Core.DTOs;

/// <summary>
/// Backends differ in which id and token fields they return. The Resolved properties below choose
/// between the alternatives.
/// </summary>
public sealed class RegisterDeviceResponse
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    /// <summary>Some backends return this instead of <see cref="Id"/> from /api/device/register.</summary>
    [JsonPropertyName("device_id")]
    public string DeviceId { get; set; } = "";

    /// <summary>
    /// This property has no attribute, so it maps to "public_id" through the snake_case policy.
    /// </summary>
    public string PublicId { get; set; } = "";
    public string TempPassword { get; set; } = "";

    [JsonPropertyName("ws_token")]
    public string WsToken { get; set; } = "";

    [JsonPropertyName("temp_token")]
    public string TempToken { get; set; } = "";
    public string? PublicBaseUrl { get; set; }

    /// <summary>Seconds until <see cref="TempPassword"/> expires (when provided).</summary>
    [JsonPropertyName("temp_expires_in_seconds")]
    public int? TempExpiresInSeconds { get; set; }

    /// <summary>Effective device id for /ws/device/&lt;id&gt; (Hello.device_id).</summary>
    public string ResolvedDeviceId =>
        string.IsNullOrWhiteSpace(DeviceId) ? Id : DeviceId;

    /// <summary>Token for device WebSocket and session calls.</summary>
    public string ResolvedAuthToken =>
        string.IsNullOrWhiteSpace(WsToken) ? TempToken : WsToken;

    /// <summary>
    /// Rust-style: omit api_key in Hello so server authenticates device with temp_token.
    /// </summary>
    public bool UsesLegacyDeviceWebSocket =>
        string.IsNullOrWhiteSpace(WsToken)
        && !string.IsNullOrWhiteSpace(TempToken)
        && !string.IsNullOrWhiteSpace(ResolvedDeviceId);
}
