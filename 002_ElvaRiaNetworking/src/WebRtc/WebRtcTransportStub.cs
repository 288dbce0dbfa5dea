using ElvaRia.Core.Interfaces;

namespace ElvaRia.Networking.WebRtc;

/// <summary>
/// Reports not connected and throws NotSupportedException from every operation except DisposeAsync,
/// which does nothing.
/// </summary>
public sealed class WebRtcTransportStub : ITransportChannel, IRelayTransport
{
    public bool IsConnected => false;

    /// <summary>
    /// Throws at the call itself, not from a returned task.
    /// </summary>
    public Task ConnectAsync(CancellationToken ct = default) =>
        throw new NotSupportedException("WebRTC transport not implemented in v0.1.");

    public Task SendAsync(ReadOnlyMemory<byte> data, CancellationToken ct = default) =>
        throw new NotSupportedException();

    public IAsyncEnumerable<ReadOnlyMemory<byte>> ReceiveAsync(CancellationToken ct = default) =>
        throw new NotSupportedException();

    public Task RequestRelayAsync(string sessionId, CancellationToken ct = default) =>
        throw new NotSupportedException("TURN relay negotiation not implemented in v0.1.");

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
