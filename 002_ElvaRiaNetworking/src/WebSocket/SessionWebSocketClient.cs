using ElvaRia.Core.DTOs;

namespace ElvaRia.Networking.WebSocket;

/// <summary>Canal dedicado por sessão (/ws/session/{id}) — relay de vídeo/input.</summary>
public sealed class SessionWebSocketClient : WebSocketBase
{
    public SessionWebSocketClient(Microsoft.Extensions.Logging.ILogger<SessionWebSocketClient> logger)
        : base(logger)
    {
    }

    public string? SessionId { get; private set; }

    /// <summary>
    /// Only stores the id. The URL the socket connects to is whatever ConnectAsync is given.
    /// </summary>
    public void SetSessionId(string sessionId)
    {
        SessionId = sessionId;
    }

    /// <summary>
    /// Incoming envelopes reach listeners only through EnvelopeReceived; this client handles none
    /// itself.
    /// </summary>
    protected override Task OnEnvelopeAsync(Envelope envelope, CancellationToken ct)
    {
        return Task.CompletedTask;
    }
}
