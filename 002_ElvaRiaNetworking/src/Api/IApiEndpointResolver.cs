/*
 * Contract for finding the active API base URL and turning it into HTTP and WebSocket addresses
 * for devices and sessions.
 */
using ElvaRia.Core.Models;

namespace ElvaRia.Networking.Api;

/// <summary>
/// Разрешает активную базу API/WS.
/// </summary>
public interface IApiEndpointResolver
{
    string ActiveBaseUrl { get; }
    Uri ActiveBaseUri { get; }
    /// <summary>
    /// The API client calls this whenever ActiveBaseUrl is null or empty and uses the returned
    /// string as the base URL.
    /// </summary>
    Task<string> ResolveAsync(CancellationToken ct = default);
    string BuildDeviceWebSocketUrl(DeviceIdentity identity);
    string BuildSessionWebSocketUrl(string sessionId, DeviceIdentity? identity);
    string BuildSessionWebSocketUrlFromPath(string sessionWsPath, DeviceIdentity? identity);
    string BuildWebSocketUrl(string path, string? wsToken);
}
