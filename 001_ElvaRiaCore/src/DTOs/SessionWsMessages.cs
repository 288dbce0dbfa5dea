using System.Text.Json.Serialization;
using ElvaRia.Core.Constants;
using ElvaRia.Core.Enums;

namespace ElvaRia.Core.DTOs;

/// <summary>Relay request: controller → target, before WebSocket session.</summary>
public sealed class SessionRequestPayload
{
    /// <summary>
    /// The from and to ids can come under either of two key names, so the Resolved properties take
    /// whichever one is filled.
    /// </summary>
    public string SessionId { get; set; } = "";

    /// <summary>Preferred.</summary>
    public string FromPublicId { get; set; } = "";
    [JsonPropertyName("controller_public_id")]
    public string ControllerPublicId { get; set; } = "";

    /// <summary>Preferred.</summary>
    public string ToPublicId { get; set; } = "";
    [JsonPropertyName("target_public_id")]
    public string TargetPublicId { get; set; } = "";

    public string Mode { get; set; } = "";

    /// <summary>FromPublicId or ControllerPublicId, whichever is non-empty.</summary>
    public string ResolvedFromPublicId =>
        string.IsNullOrWhiteSpace(FromPublicId) ? ControllerPublicId : FromPublicId;

    /// <summary>ToPublicId or TargetPublicId, whichever is non-empty.</summary>
    public string ResolvedToPublicId =>
        string.IsNullOrWhiteSpace(ToPublicId) ? TargetPublicId : ToPublicId;

    /// <summary>
    /// There is no fallback here; this is the same value as SessionId.
    /// </summary>
    public string ResolvedSessionId => SessionId;
}

/// <summary>Relay → controller: the request is waiting for the target.</summary>
public sealed class SessionPendingPayload
{
    public string SessionId { get; set; } = "";
    public string ControllerPublicId { get; set; } = "";
    public string? SessionType { get; set; }
    public string? Status { get; set; }
}

/// <summary>Controlled → relay → controller: consent outcome.</summary>
public sealed class SessionStatusPayload
{
    /// <summary>
    /// Both fields may be null when the sender leaves them out.
    /// </summary>
    public string? SessionId { get; set; }
    /// <summary>accepted | declined | busy | ended</summary>
    public string? Status { get; set; }
}

/// <summary>Relay → controller: consent already given, proceed to data session.</summary>
public sealed class SessionAcceptPayload
{
    public string SessionId { get; set; } = "";

    [JsonPropertyName("session_ws_path")]
    public string? SessionWsPath { get; set; }

    [JsonPropertyName("session_type")]
    public string? SessionType { get; set; }

    public string? Status { get; set; }

    // Accept either join-established wording or legacy accepted state.
    public bool IsAcceptedStatus =>
        string.IsNullOrWhiteSpace(Status) ||
        Status.Equals("active", StringComparison.OrdinalIgnoreCase) ||
        Status.Equals("accepted", StringComparison.OrdinalIgnoreCase) ||
        Status.Equals("started", StringComparison.OrdinalIgnoreCase);
}
