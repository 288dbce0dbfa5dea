/*
 * Defines a disposable byte channel that connects, sends buffers, streams received buffers
 * asynchronously and reports whether it is connected.
 */
namespace ElvaRia.Core.Interfaces;

public interface ITransportChannel : IAsyncDisposable
{
    Task ConnectAsync(CancellationToken ct = default);
    Task SendAsync(ReadOnlyMemory<byte> data, CancellationToken ct = default);
    IAsyncEnumerable<ReadOnlyMemory<byte>> ReceiveAsync(CancellationToken ct = default);
    bool IsConnected { get; }
}
