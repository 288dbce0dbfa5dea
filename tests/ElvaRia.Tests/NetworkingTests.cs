using ElvaRia.Core.DTOs;
using ElvaRia.Core.Enums;
using ElvaRia.Core.Models;
using ElvaRia.Networking.Api;
using ElvaRia.Networking.Relay;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace ElvaRia.Tests;

public class NetworkingTests
{
    [Fact]
    public void JsonApiReader_reads_wrapper_and_bare_object_and_throws_on_errors()
    {
        // Both the {success, data} wrapper and a bare object are read. A blank body gives null.
        Assert.Equal("1", JsonApiReader.Read<DeviceInfoResponse>("{\"success\":true,\"data\":{\"public_id\":\"1\"}}")!.PublicId);
        Assert.Equal("2", JsonApiReader.Read<DeviceInfoResponse>("{\"public_id\":\"2\",\"online\":true}")!.PublicId);
        Assert.Null(JsonApiReader.Read<DeviceInfoResponse>("  "));

        // With success false, the error's message and code are carried by the ApiException.
        var fail = Assert.Throws<ApiException>(() =>
            JsonApiReader.Read<DeviceInfoResponse>("{\"success\":false,\"error\":{\"code\":\"not_found\",\"message\":\"Sem device\"}}"));
        Assert.Equal("Sem device", fail.Message);
        Assert.Equal("not_found", fail.Code);

        // An error without a message falls back to "API error".
        var bare = Assert.Throws<ApiException>(() => JsonApiReader.Read<DeviceInfoResponse>("{\"error\":{}}"));
        Assert.Equal("API error", bare.Message);
    }

    [Fact]
    public void Resolver_builds_websocket_urls_from_the_active_base()
    {
        var resolver = new ApiEndpointResolver(Options.Create(new ElvaRiaOptions()), NullLogger<ApiEndpointResolver>.Instance);
        var modern = new DeviceIdentity { PublicId = "123", DeviceId = "d-1", WsToken = "t+k" };
        var legacy = new DeviceIdentity { PublicId = "123", DeviceId = "d-1", UseLegacyDeviceWebSocket = true };

        // No base URL is active yet, so no socket URL can be built.
        Assert.Throws<InvalidOperationException>(() => resolver.BuildDeviceWebSocketUrl(modern));

        SetActiveBase(resolver, "https://relay.test");
        // https becomes wss and http becomes ws. The token is URL-encoded, so "t+k" is sent as
        // "t%2Bk".
        Assert.Equal("wss://relay.test/ws/device?ws_token=t%2Bk", resolver.BuildDeviceWebSocketUrl(modern));
        // The path is trimmed and given its leading slash. A legacy identity sends public_id and
        // device_id in place of a token.
        Assert.Equal("wss://relay.test/ws/session/7?public_id=123&device_id=d-1",
            resolver.BuildSessionWebSocketUrlFromPath(" ws/session/7 ", legacy));
        // An identity with neither a token nor the legacy flag has no credentials to put in the
        // URL.
        Assert.Throws<InvalidOperationException>(() => resolver.BuildDeviceWebSocketUrl(new DeviceIdentity { PublicId = "1", DeviceId = "d" }));

        SetActiveBase(resolver, "http://127.0.0.1:5080");
        Assert.Equal("ws://127.0.0.1:5080/ws/session/s-1?ws_token=t%2Bk", resolver.BuildSessionWebSocketUrl("s-1", modern));
    }

    // Only ResolveAsync sets the base, and it needs a live /health; the relay stand-in tests cover that path.
    private static void SetActiveBase(ApiEndpointResolver resolver, string url) =>
        typeof(ApiEndpointResolver).GetProperty(nameof(ApiEndpointResolver.ActiveBaseUri))!.SetValue(resolver, new Uri(url));

    [Fact]
    public async Task RelayManager_dispatches_only_whitelisted_types()
    {
        var relay = new RelayManager();
        var seen = new List<MessageType>();
        // All four types can be subscribed, but dispatch only reaches MouseEvent and Frame.
        foreach (var type in new[] { MessageType.MouseEvent, MessageType.Frame, MessageType.SessionRequest, MessageType.Ping })
            relay.Subscribe(type, e => { seen.Add(e.Type); return Task.CompletedTask; });

        foreach (var type in new[] { MessageType.MouseEvent, MessageType.Frame, MessageType.SessionRequest, MessageType.Ping })
            await relay.DispatchAsync(new Envelope { Type = type });

        Assert.Equal(new[] { MessageType.MouseEvent, MessageType.Frame }, seen);
    }
}
