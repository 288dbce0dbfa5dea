using Microsoft.Extensions.Logging;
using ElvaRia.Core.DTOs;
using ElvaRia.Core.Enums;

namespace ElvaRia.Networking.WebSocket;

/// <summary>Cliente principal — mantém a conexão com o API do device autenticado.</summary>
public sealed class DeviceWebSocketClient : WebSocketBase
{
    public event EventHandler<SessionRequestPayload>? SessionRequestReceived;
    public event EventHandler<SessionPendingPayload>? SessionPendingReceived;
    public event EventHandler<SessionAcceptPayload>? SessionAccepted;
    public event EventHandler<string>? SessionDeclined;
    public event EventHandler<string>? SessionEnded;

    public DeviceWebSocketClient(ILogger<DeviceWebSocketClient> logger)
        : base(logger)
    {
    }

    /// <summary>
    /// This method is not async, so an exception thrown by an event handler propagates into the
    /// receive loop, which treats it as a lost connection.
    /// </summary>
    protected override Task OnEnvelopeAsync(Envelope envelope, CancellationToken ct)
    {
        switch (envelope.Type)
        {
            case MessageType.SessionRequest:
                var req = envelope.GetPayload<SessionRequestPayload>();
                if (req is not null)
                {
                    // The payload's own session id wins; the envelope's id is only a fallback when
                    // the payload's is blank.
                    if (string.IsNullOrWhiteSpace(req.SessionId) && !string.IsNullOrWhiteSpace(envelope.SessionId))
                    {
                        req.SessionId = envelope.SessionId;
                    }

                    SessionRequestReceived?.Invoke(this, req);
                }
                break;
            case MessageType.SessionPending:
                var pending = envelope.GetPayload<SessionPendingPayload>();
                if (pending is not null)
                {
                    if (string.IsNullOrWhiteSpace(pending.SessionId) && !string.IsNullOrWhiteSpace(envelope.SessionId))
                    {
                        pending.SessionId = envelope.SessionId;
                    }

                    SessionPendingReceived?.Invoke(this, pending);
                }
                break;
            case MessageType.SessionAccept:
                // A missing payload still yields an accept object so the envelope id can fill it.
                // The event fires only with a non-blank id and an accepted status.
                var accept = envelope.GetPayload<SessionAcceptPayload>() ?? new SessionAcceptPayload();
                if (string.IsNullOrWhiteSpace(accept.SessionId) && !string.IsNullOrWhiteSpace(envelope.SessionId))
                {
                    accept.SessionId = envelope.SessionId;
                }

                if (!string.IsNullOrWhiteSpace(accept.SessionId) && accept.IsAcceptedStatus)
                {
                    SessionAccepted?.Invoke(this, accept);
                }
                break;
            case MessageType.SessionDecline:
                // Decline and end carry only the envelope's session id; without one, no event is
                // raised.
                if (!string.IsNullOrEmpty(envelope.SessionId))
                {
                    SessionDeclined?.Invoke(this, envelope.SessionId);
                }
                break;
            case MessageType.SessionEnd:
                if (!string.IsNullOrEmpty(envelope.SessionId))
                {
                    SessionEnded?.Invoke(this, envelope.SessionId);
                }
                break;
            case MessageType.Pong:
                // UTC time of the latest pong. It stays null until the first pong arrives.
                LastPongAt = DateTimeOffset.UtcNow;
                break;
        }

        return Task.CompletedTask;
    }

    public DateTimeOffset? LastPongAt { get; private set; }
}
