/*
 * Links a session WebSocket to the RelayManager. Envelopes the socket receives are handed to
 * DispatchAsync. Outgoing envelopes are sent only while a socket is attached and connected, and
 * the bool result tells the caller whether the send was attempted.
 */
using Microsoft.Extensions.Logging;
using ElvaRia.Core.DTOs;
using ElvaRia.Networking.Relay;
using ElvaRia.Networking.WebSocket;

namespace ElvaRia.Services;

/// <summary>
/// Routes session envelopes between RelayManager and SessionWebSocketClient.
/// </summary>
public sealed class RelayService
{
    private readonly RelayManager _relay;
    private readonly ILogger<RelayService> _log;
    private SessionWebSocketClient? _sessionWs;

    public RelayService(RelayManager relay, ILogger<RelayService> log)
    {
        _relay = relay;
        _log = log;
    }

    /// <summary>
    /// Only the most recently attached socket is stored, and Detach unsubscribes only that one.
    /// </summary>
    public void AttachSessionWebSocket(SessionWebSocketClient ws)
    {
        _sessionWs = ws;
        ws.EnvelopeReceived += OnEnvelope;
    }

    public void Detach()
    {
        if (_sessionWs is not null)
            _sessionWs.EnvelopeReceived -= OnEnvelope;
        _sessionWs = null;
    }

    public RelayManager Manager => _relay;

    public async Task<bool> SendAsync(Envelope envelope, CancellationToken ct = default)
    {
        // Returns false instead of throwing, so callers can drop messages while no session is
        // connected.
        if (_sessionWs is null || !_sessionWs.IsConnected)
        {
            _log.LogDebug("SendAsync ignorado: sessão WS não conectada ({Type})", envelope.Type);
            return false;
        }

        await _sessionWs.SendEnvelopeAsync(envelope, ct);
        return true;
    }

    public bool SendFrame(Envelope envelope)
    {
        if (_sessionWs is null || !_sessionWs.IsConnected)
        {
            _log.LogDebug("SendFrame ignorado: sessão WS não conectada");
            return false;
        }

        // Synchronous counterpart of SendAsync, with the same connected check.
        _sessionWs.SendFrameEnvelope(envelope);
        return true;
    }

    private void OnEnvelope(object? sender, Envelope env)
    {
        // The dispatch task is not awaited, so the socket's event handler returns immediately.
        _ = _relay.DispatchAsync(env);
    }
}
