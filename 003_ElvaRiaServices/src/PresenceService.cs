/*
 * Keeps the device WebSocket connected and alive. ConnectAsync opens the socket and starts a
 * periodic ping timer. Disconnect events and heartbeat failures push signals into an unbounded
 * channel, which a single background worker, started in the constructor, drains; for each outage
 * the worker retries with doubling delays until the socket reports connected. _isReconnecting and
 * ConnectionStateChanged report the state to callers. DisposeAsync cancels the worker and waits
 * for it, then stops the heartbeat and disposes the socket.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Threading.Channels;
using ElvaRia.Core.Models;
using ElvaRia.Networking.Api;
using ElvaRia.Networking.WebSocket;

namespace ElvaRia.Services;

public sealed class PresenceService : IAsyncDisposable
{
    private readonly DeviceService _devices;
    private readonly IApiEndpointResolver _resolver;
    private readonly DeviceWebSocketClient _ws;
    private readonly ElvaRiaOptions _options;
    private readonly ILogger<PresenceService> _log;
    private Timer? _heartbeat;

    // Synchronization Channel to decouple reconnect signals from timer event ticks.
    private readonly Channel<bool> _reconnectQueue = Channel.CreateUnbounded<bool>(
        new UnboundedChannelOptions { SingleReader = true });
    
    private CancellationTokenSource? _lifetimeCts;
    private Task? _reconnectWorker;
    /// <summary>
    /// Volatile because the disconnect handler and the worker write it, while timer callbacks and
    /// WebSocketStatus read it from other threads.
    /// </summary>
    private volatile bool _isReconnecting;

    public PresenceService(
        DeviceService devices,
        IApiEndpointResolver resolver,
        DeviceWebSocketClient ws,
        IOptions<ElvaRiaOptions> options,
        ILogger<PresenceService> log)
    {
        _devices = devices;
        _resolver = resolver;
        _ws = ws;
        _options = options.Value;
        _log = log;

        _ws.Disconnected += OnWebSocketDisconnected;

        _lifetimeCts = new CancellationTokenSource();
        // The worker runs for the service's whole lifetime, whether or not ConnectAsync is ever
        // called, and stops only when DisposeAsync cancels this token.
        _reconnectWorker = Task.Run(() => ReconnectWorkerAsync(_lifetimeCts.Token));
    }

    public bool IsConnected => _ws.IsConnected;
    public DateTimeOffset? LastPongAt => _ws.LastPongAt;
    /// <summary>
    /// A reconnect in progress takes priority over the connected flag, so the status reads
    /// "reconnecting" until the worker clears the flag.
    /// </summary>
    public string WebSocketStatus => _isReconnecting ? "Reconectando..." : (IsConnected ? "Conectado" : "Desconectado");

    public DeviceWebSocketClient DeviceSocket => _ws;

    public event EventHandler<bool>? ConnectionStateChanged;

    public async Task ConnectAsync(CancellationToken ct = default)
    {
        await ConnectCoreAsync(ct);
        StartHeartbeat();
    }

    private async Task ConnectCoreAsync(CancellationToken ct)
    {
        // Requires DeviceService to hold an identity. Inside the worker this exception is caught
        // like any failed attempt and retried.
        var identity = _devices.Current ?? throw new InvalidOperationException("Device not initialized.");

        // The base URL is resolved only when none is active, so later reconnects reuse the
        // endpoint found earlier.
        if (string.IsNullOrEmpty(_resolver.ActiveBaseUrl))
            await _resolver.ResolveAsync(ct);

        var url = _resolver.BuildDeviceWebSocketUrl(identity);
        _log.LogInformation("Connecting device WebSocket (legacy={Legacy})", identity.UseLegacyDeviceWebSocket);
        await _ws.ConnectAsync(new Uri(url), ct);

        _isReconnecting = false;
        ConnectionStateChanged?.Invoke(this, true);
    }

    private void OnWebSocketDisconnected(object? sender, EventArgs e)
    {
        _log.LogWarning("Device WebSocket disconnected");
        _isReconnecting = true;
        ConnectionStateChanged?.Invoke(this, false);
        // Each disconnect queues one signal, so several can pile up. The worker skips any signal
        // that arrives while the socket is already connected.
        _reconnectQueue.Writer.TryWrite(true);
    }

    private async Task ReconnectWorkerAsync(CancellationToken ct)
    {
        await foreach (var _ in _reconnectQueue.Reader.ReadAllAsync(ct))
        {
            if (_ws.IsConnected) continue;

            // The backoff restarts from the configured delay for each new outage.
            var backoffSeconds = _options.ReconnectDelaySeconds;
            while (!_ws.IsConnected && !ct.IsCancellationRequested)
            {
                _isReconnecting = true;
                ConnectionStateChanged?.Invoke(this, false);

                try
                {
                    // The wait comes before every attempt, including the first one after a
                    // disconnect.
                    await Task.Delay(TimeSpan.FromSeconds(backoffSeconds), ct);
                    _log.LogInformation("Attempting WebSocket reconnect (backoff {Backoff}s)...", backoffSeconds);
                    await ConnectCoreAsync(ct);
                    // StartHeartbeat replaces the previous timer, so each successful reconnect
                    // leaves exactly one heartbeat running.
                    StartHeartbeat();
                    _log.LogInformation("WebSocket reconnected successfully");
                    break;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Only cancellation of the lifetime token ends the loop. Any other
                    // OperationCanceledException is handled as a failed attempt.
                    break;
                }
                catch (Exception ex)
                {
                    _log.LogWarning(ex, "Reconnect attempt failed — retrying with same credentials");
                    // With ReconnectDelaySeconds = 2, the waits are 2, 4, 8, 16, 30, 30… seconds.
                    // A configured 40 gives 40 first, then min(80, 30) = 30.
                    backoffSeconds = Math.Min(backoffSeconds * 2, 30);
                }
            }
            
            _isReconnecting = false;
            if (_ws.IsConnected)
                ConnectionStateChanged?.Invoke(this, true);
        }
    }

    private void StartHeartbeat()
    {
        _heartbeat?.Dispose();
        // The first tick comes after one interval, then once per interval. All exceptions are
        // caught inside the callback.
        _heartbeat = new Timer(async _ =>
        {
            try
            {
                if (_ws.IsConnected && _devices.Current != null)
                {
                    await _ws.SendPingAsync(_devices.Current.DeviceId);
                }
                else if (!_ws.IsConnected && !_isReconnecting)
                {
                    // Heartbeat detected offline WS, re-queue it safely
                    _reconnectQueue.Writer.TryWrite(true);
                }
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "Heartbeat failed — scheduling reconnect");
                // A failed ping queues a signal. The worker ignores it if the socket still reports
                // connected.
                _reconnectQueue.Writer.TryWrite(true);
            }
        }, null,
            TimeSpan.FromSeconds(_options.HeartbeatIntervalSeconds),
            TimeSpan.FromSeconds(_options.HeartbeatIntervalSeconds));
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling makes ReadAllAsync in the worker throw OperationCanceledException, which is
        // swallowed below.
        _lifetimeCts?.Cancel();

        if (_reconnectWorker != null)
        {
            try { await _reconnectWorker; }
            catch (OperationCanceledException) { }
        }

        // Disposed once the worker has stopped, so a reconnect it just finished can't leave a new
        // heartbeat running.
        _heartbeat?.Dispose();

        _lifetimeCts?.Dispose();
        // The socket is disposed last, after nothing can ping it or reconnect it.
        await _ws.DisposeAsync();
    }
}
