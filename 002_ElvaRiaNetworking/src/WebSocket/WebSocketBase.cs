using System.Net.WebSockets;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using ElvaRia.Core.DTOs;
using ElvaRia.Core.Enums;

namespace ElvaRia.Networking.WebSocket;

/// <summary>
/// One socket with a receive loop and a send loop per connection. Queued control messages are
/// always sent before a queued frame.
/// </summary>
public abstract class WebSocketBase : IAsyncDisposable
{
    /// <summary>
    /// 0 until Disconnected has been raised for the current connection, then 1. It is reset on each
    /// ConnectAsync, so listeners hear once per connection.
    /// </summary>
    private int _disconnectNotified;

    // Control / sinalização — prioridade alta
    private readonly Channel<byte[]> _controlQueue = Channel.CreateBounded<byte[]>(
        new BoundedChannelOptions(128)
        {
            FullMode = BoundedChannelFullMode.Wait
        });

    // Vídeo — capacidade 1, descarta quadros antigos
    private readonly Channel<byte[]> _frameQueue = Channel.CreateBounded<byte[]>(
        new BoundedChannelOptions(1)
        {
            FullMode = BoundedChannelFullMode.DropOldest
        });

    protected WebSocketBase(ILogger logger)
    {
        Logger = logger;
    }

    protected abstract Task OnEnvelopeAsync(Envelope envelope, CancellationToken ct);

    protected ClientWebSocket? Socket { get; private set; }
    protected CancellationTokenSource? LinkedCts { get; private set; }
    protected ILogger Logger { get; }

    public bool IsConnected => Socket?.State == WebSocketState.Open;

    public event EventHandler<Envelope>? EnvelopeReceived;
    public event EventHandler? Disconnected;

    public async Task ConnectAsync(Uri uri, CancellationToken ct = default)
    {
        // Tears down any previous socket and its loops first. This path raises no Disconnected
        // event for the replaced connection.
        await DisconnectAsync(intentional: true);
        // Reset after the teardown so the new connection can notify once.
        Interlocked.Exchange(ref _disconnectNotified, 0);

        Socket = new ClientWebSocket();
        LinkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct);

        try
        {
            await Socket.ConnectAsync(uri, LinkedCts.Token);
        }
        catch (Exception ex)
        {
            // The token is cut from both the log entry and the exception message.
            var safeUri = RedactTokenFromUri(uri);
            Logger.LogError(ex, "WebSocket connect failed: {Uri}", safeUri);
            await DisconnectAsync(intentional: true);
            throw new InvalidOperationException(
                $"Falha ao conectar WebSocket em {safeUri}. " +
                "Esperado HTTP 101 (upgrade). " +
                "Se o erro mencionar 400, apague %AppData%\\ElvaRia\\device.dat e reinicie o app. " +
                $"Detalhe: {ex.Message}",
                ex);
        }

        // Both loops run detached. They stop when DisconnectAsync cancels their token.
        _ = Task.Run(() => ReceiveLoopAsync(LinkedCts.Token), LinkedCts.Token);
        _ = Task.Run(() => SendLoopAsync(LinkedCts.Token), LinkedCts.Token);

        Logger.LogInformation("WebSocket connected: {Uri}", RedactTokenFromUri(uri));
    }

    private static string RedactTokenFromUri(Uri uri)
    {
        var full = uri.ToString();
        var idx = full.IndexOf("ws_token=", StringComparison.OrdinalIgnoreCase);
        return idx >= 0 ? full[..(idx + 9)] + "***" : full;
    }

    public Task SendEnvelopeAsync(Envelope envelope, CancellationToken ct = default)
    {
        var bytes = envelope.ToBytes();
        // Once 128 messages are queued, the write waits until the send loop drains one, so callers
        // get back-pressure instead of loss.
        return _controlQueue.Writer.WriteAsync(bytes, ct).AsTask();
    }

    public void SendFrameEnvelope(Envelope envelope)
    {
        var bytes = envelope.ToBytes();
        // Capacity one with DropOldest means a new frame replaces an unsent one, so only the
        // latest frame goes out.
        _frameQueue.Writer.TryWrite(bytes);
    }

    public Task SendPingAsync(string deviceId, CancellationToken ct = default) =>
        SendEnvelopeAsync(Envelope.Create(MessageType.Ping, deviceId, null, null), ct);

    protected void RaiseEnvelope(Envelope env)
    {
        EnvelopeReceived?.Invoke(this, env);
        // The returned task is discarded; handlers run inline up to their first await.
        _ = OnEnvelopeAsync(env, CancellationToken.None);
    }

    private async Task ReceiveLoopAsync(CancellationToken ct)
    {
        // Each read takes up to 64 KiB. Larger messages are assembled across reads in the memory
        // stream until EndOfMessage.
        var buffer = new byte[64 * 1024];
        try
        {
            while (!ct.IsCancellationRequested && Socket?.State == WebSocketState.Open)
            {
                using var ms = new MemoryStream();
                WebSocketReceiveResult? result;
                do
                {
                    result = await Socket!.ReceiveAsync(buffer, ct);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await HandleConnectionLostAsync(intentional: false);
                        return;
                    }

                    ms.Write(buffer, 0, result.Count);
                }
                while (!result.EndOfMessage);

                // A message that parses to null is dropped without closing the connection.
                var env = Envelope.Parse(ms.ToArray());
                if (env is not null)
                {
                    RaiseEnvelope(env);
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "WebSocket receive ended");
            await HandleConnectionLostAsync(intentional: false);
        }

        // Covers a loop exit where the socket left Open without a close frame or an exception.
        if (!ct.IsCancellationRequested && (Socket is null || Socket.State != WebSocketState.Open))
        {
            await HandleConnectionLostAsync(intentional: false);
        }
    }

    private async Task SendLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Control is checked before every frame, so a frame is sent only when the control
                // queue is empty.
                if (_controlQueue.Reader.TryRead(out var controlBytes))
                {
                    if (!await TrySendBytesAsync(controlBytes, ct))
                    {
                        return;
                    }

                    continue;
                }

                if (_frameQueue.Reader.TryRead(out var frameBytes))
                {
                    if (!await TrySendBytesAsync(frameBytes, ct))
                    {
                        return;
                    }
                }
                else
                {
                    // Waits until either queue has data. The wait task that did not finish is left
                    // to complete or cancel on its own.
                    var waitControl = _controlQueue.Reader.WaitToReadAsync(ct).AsTask();
                    var waitFrame = _frameQueue.Reader.WaitToReadAsync(ct).AsTask();
                    await Task.WhenAny(waitControl, waitFrame);
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "WebSocket send loop ended");
            await HandleConnectionLostAsync(intentional: false);
        }
    }

    private async Task<bool> TrySendBytesAsync(byte[] bytes, CancellationToken ct)
    {
        // Never sends on a socket that is not Open or has been set to null. A loop whose token is
        // cancelled may already see the next connection's socket, which it must leave alone.
        if (Socket?.State != WebSocketState.Open)
        {
            if (!ct.IsCancellationRequested)
                await HandleConnectionLostAsync(intentional: false);
            return false;
        }

        try
        {
            // Control messages and frames both go as single, complete text messages.
            await Socket!.SendAsync(bytes, WebSocketMessageType.Text, endOfMessage: true, ct);
            return true;
        }
        catch (Exception) when (ct.IsCancellationRequested)
        {
            return false;
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "WebSocket send failed");
            await HandleConnectionLostAsync(intentional: false);
            return false;
        }
    }

    /// <summary>Closes the socket and notifies listeners.</summary>
    private async Task HandleConnectionLostAsync(bool intentional)
    {
        if (intentional)
        {
            return;
        }

        // Teardown cancels both loops, so whichever loop detects the loss first also stops the
        // other.
        await DisconnectAsync(intentional: true);
        NotifyDisconnected();
    }

    private void NotifyDisconnected()
    {
        // Only the first caller per connection raises Disconnected, so losses seen by both loops
        // collapse into one event.
        if (Interlocked.CompareExchange(ref _disconnectNotified, 1, 0) != 0)
        {
            return;
        }

        Logger.LogInformation("WebSocket disconnected — notifying listeners");
        Disconnected?.Invoke(this, EventArgs.Empty);
    }

    public async Task DisconnectAsync(bool intentional = false)
    {
        try
        {
            // Cancel before closing so the loops stop reading and writing while the close
            // handshake runs.
            LinkedCts?.Cancel();
            if (Socket?.State == WebSocketState.Open)
            {
                await Socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
            }
        }
        catch
        {
            // ignore
        }
        finally
        {
            // Runs even when cancel or close throws, so Socket and LinkedCts always end up null.
            Socket?.Dispose();
            Socket = null;
            LinkedCts?.Dispose();
            LinkedCts = null;
        }
    }

    public async ValueTask DisposeAsync()
    {
        await DisconnectAsync(intentional: true);
    }
}
