/*
 * Request and reply bodies for session setup over REST. RequestSessionRequest carries the two
 * public ids and the password, plus an optional type, mode and version that the shared options
 * drop when null. SessionResponse accepts replies that carry either id or session_id, and several
 * spellings of an active state.
 */
using System.Text.Json.Serialization;

namespace ElvaRia.Core.DTOs;

public sealed class RequestSessionRequest
{
    public string ControllerPublicId { get; set; } = "";
    public string TargetPublicId { get; set; } = "";
    public string Password { get; set; } = "";
    /// <summary>
    /// The explicit names here match what the snake_case policy would produce anyway.
    /// </summary>
    [JsonPropertyName("session_type")]
    public string? SessionType { get; set; }
    public string? Mode { get; set; }
    [JsonPropertyName("app_version")]
    public string? AppVersion { get; set; }
}

public sealed class SessionResponse
{
    /// <summary>Backend session UUID (may be empty in minimal PendingSessionManager responses).</summary>
    public string Id { get; set; } = "";

    /// <summary>
    /// Either Id or SessionId may be the filled one. ResolvedId prefers Id when it holds
    /// non-whitespace text and otherwise falls back to SessionId.
    /// </summary>
    [JsonPropertyName("session_id")]
    public string SessionId { get; set; } = "";

    [JsonPropertyName("controller_device_id")]
    public string ControllerDeviceId { get; set; } = "";

    [JsonPropertyName("target_device_id")]
    public string TargetDeviceId { get; set; } = "";

    [JsonPropertyName("controller_public_id")]
    public string ControllerPublicId { get; set; } = "";

    [JsonPropertyName("target_public_id")]
    public string TargetPublicId { get; set; } = "";

    public string Status { get; set; } = "";
    public string Mode { get; set; } = "";

    /// <summary>session_request | pending | active | ended (REST).</summary>
    [JsonPropertyName("session_type")]
    public string? SessionType { get; set; }

    /// <summary>e.g. /ws/session/&lt;id&gt;?token=... (REST).</summary>
    [JsonPropertyName("session_ws_path")]
    public string? SessionWsPath { get; set; }

    /// <summary>True when session was created with session_type=session_request.</summary>
    [JsonPropertyName("auto_accepted")]
    public bool AutoAccepted { get; set; }

    /// <summary>
    /// Case-insensitive match on "active", "accepted" or "started"; any other value, including the
    /// empty default, is false.
    /// </summary>
    public bool IsActiveStatus =>
        Status.Equals("active", StringComparison.OrdinalIgnoreCase)
        || Status.Equals("accepted", StringComparison.OrdinalIgnoreCase)
        || Status.Equals("started", StringComparison.OrdinalIgnoreCase);

    /// <summary>Prefer nested id, fall back to top-level session_id.</summary>
    public string ResolvedId =>
        string.IsNullOrWhiteSpace(Id) ? SessionId : Id;
}
