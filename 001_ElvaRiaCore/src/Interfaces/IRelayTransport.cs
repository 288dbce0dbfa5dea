/*
 * Declares one awaitable, cancellable call that requests a relay for a session id.
 */
namespace ElvaRia.Core.Interfaces;

public interface IRelayTransport
{
    Task RequestRelayAsync(string sessionId, CancellationToken ct = default);
}
