using ElvaRia.Core.Interfaces;

namespace ElvaRia.Networking.Relay;

/// <summary>
/// Never connects. Callers must check IsConnected or catch NotSupportedException from every
/// operation except DisposeAsync.
/// </summary>
public sealed class QuicTransportStub : ITransportChannel
{
    public bool IsConnected => false;

    public Task ConnectAsync(CancellationToken ct = default) =>
        throw new NotSupportedException("QUIC transport not implemented in v0.1.");

    public Task SendAsync(ReadOnlyMemory<byte> data, CancellationToken ct = default) =>
        throw new NotSupportedException();

    public IAsyncEnumerable<ReadOnlyMemory<byte>> ReceiveAsync(CancellationToken ct = default) =>
        throw new NotSupportedException();

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
