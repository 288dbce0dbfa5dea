using System.Net;
using System.Net.Sockets;
using ElvaRia.Core.DTOs;
using ElvaRia.Core.Models;
using ElvaRia.Networking.Api;
using ElvaRia.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace ElvaRia.Tests;

public class RelayTests(RelayFixture relay) : IClassFixture<RelayFixture>
{
    private static ApiEndpointResolver Resolver(params string[] urls) =>
        new(Options.Create(new ElvaRiaOptions { ApiBaseUrls = urls }), NullLogger<ApiEndpointResolver>.Instance);

    /// <summary>
    /// The port was free a moment ago and nothing listens on it now, so connecting to it fails.
    /// </summary>
    private static string DeadUrl()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{port}";
    }

    [Fact]
    public async Task Resolver_skips_a_dead_url_and_names_each_when_none_is_healthy()
    {
        var dead = DeadUrl();
        // The trailing slash is dropped, so the active base equals the fixture URL.
        var resolver = Resolver(dead, relay.Url + "/");
        Assert.Equal(relay.Url, await resolver.ResolveAsync());
        Assert.Equal(relay.Url, resolver.ActiveBaseUrl);

        var unhealthy = relay.Url + "/nowhere";
        // Health on /nowhere answers 404. The message names each URL with its own reason.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => Resolver(dead, unhealthy).ResolveAsync());
        Assert.Contains(dead + ": rede/SSL", ex.Message);
        Assert.Contains(unhealthy + ": HTTP 404", ex.Message);
    }

    [Fact]
    public async Task ApiClient_registers_refreshes_reads_and_sets_unattended()
    {
        var api = new ElvaRiaApiClient(Resolver(relay.Url));
        var device = await api.RegisterDeviceAsync(new RegisterDeviceRequest { DeviceName = "pc-1", AppVersion = "0.3.0" });
        Assert.Matches("^[0-9]+$", device.PublicId);
        Assert.False(device.UsesLegacyDeviceWebSocket);

        // A refresh issues a new token. A device id that does not match the public id is refused.
        var refreshed = await api.RefreshCredentialsAsync(device.PublicId, device.ResolvedDeviceId);
        Assert.NotEqual(device.ResolvedAuthToken, refreshed.ResolvedAuthToken);
        await Assert.ThrowsAsync<HttpRequestException>(() => api.RefreshCredentialsAsync(device.PublicId, "not-mine"));

        var info = await api.GetDeviceAsync(device.PublicId);
        // The device is offline because no device socket is open.
        Assert.Equal(("pc-1", false), (info.DeviceName, info.Online));
        var missing = await Assert.ThrowsAsync<HttpRequestException>(() => api.GetDeviceAsync("1"));
        Assert.Equal((HttpStatusCode.NotFound, "Device not found."), (missing.StatusCode, missing.Message));

        // Only the current token may change unattended access. The token from before the refresh
        // is refused.
        await api.SetUnattendedAsync(device.PublicId, new UnattendedRequest { Enabled = true, Password = "p" }, refreshed.ResolvedAuthToken);
        await Assert.ThrowsAsync<HttpRequestException>(() =>
            api.SetUnattendedAsync(device.PublicId, new UnattendedRequest { Enabled = false }, device.ResolvedAuthToken));
    }

    [Fact]
    public async Task ApiClient_session_request_checks_the_password_then_rate_limits()
    {
        var api = new ElvaRiaApiClient(Resolver(relay.Url));
        var controller = await api.RegisterDeviceAsync(new RegisterDeviceRequest { DeviceName = "c" });
        var target = await api.RegisterDeviceAsync(new RegisterDeviceRequest { DeviceName = "t" });
        RequestSessionRequest Request(string password, string? mode = null) =>
            new() { ControllerPublicId = controller.PublicId, TargetPublicId = target.PublicId, Password = password, Mode = mode };

        var session = await api.RequestSessionAsync(Request(target.TempPassword));
        Assert.Equal(("pending", $"/ws/session/{session.ResolvedId}"), (session.Status, session.SessionWsPath));

        // Unattended mode is refused with 403 before the password is checked. So this attempt does
        // not count toward the lock, and the lock below comes after exactly five wrong passwords.
        var notEnabled = await Assert.ThrowsAsync<HttpRequestException>(() => api.RequestSessionAsync(Request("x", "unattended")));
        Assert.Equal(HttpStatusCode.Forbidden, notEnabled.StatusCode);

        for (var i = 0; i < 5; i++)
        {
            var wrong = await Assert.ThrowsAsync<HttpRequestException>(() => api.RequestSessionAsync(Request("nope")));
            Assert.Equal("Wrong password.", wrong.Message);
        }
        // Once locked, even the right password gets the rate limit, with a wait of at most the 60
        // s lock.
        var limited = await Assert.ThrowsAsync<RateLimitException>(() => api.RequestSessionAsync(Request(target.TempPassword)));
        Assert.InRange(limited.RetryAfter, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(60));
    }

    [Fact]
    public async Task DeviceService_registers_once_and_reloads_the_same_identity()
    {
        await using var first = relay.BuildDevice();
        var devices = first.GetRequiredService<DeviceService>();
        await devices.InitializeAsync();
        Assert.True(devices.Current!.IsValidForConnection);
        Assert.Equal(relay.Url, devices.Current.ApiBaseUrl);

        // Reusing ApplicationData loads the saved identity, so the public id and token stay the
        // same.
        await using var second = relay.BuildDevice(keepAppData: true);
        var again = second.GetRequiredService<DeviceService>();
        await again.InitializeAsync();
        Assert.Equal((devices.Current.PublicId, devices.Current.WsToken), (again.Current!.PublicId, again.Current.WsToken));

        // The refreshed token must also be written to the stored identity.
        await again.RefreshCredentialsAsync();
        var stored = await new Security.DeviceIdentity.DeviceIdentityRepository().LoadAsync();
        Assert.Equal(again.Current.WsToken, stored!.WsToken);
        Assert.NotEqual(devices.Current.WsToken, stored.WsToken);
    }

    [Fact]
    public async Task Presence_connects_gets_pongs_and_reconnects_after_the_server_drops_it()
    {
        await using var device = relay.BuildDevice();
        var devices = device.GetRequiredService<DeviceService>();
        await devices.InitializeAsync();
        var presence = device.GetRequiredService<PresenceService>();
        await presence.ConnectAsync();

        var publicId = devices.Current!.PublicId;
        Assert.True((await device.GetRequiredService<ElvaRiaApiClient>().GetDeviceAsync(publicId)).Online);
        await RelayFixture.WaitUntil(() => presence.LastPongAt is not null);

        var dropped = relay.State.Find(publicId)!.Socket!;
        // Abort drops the socket without a close handshake, as a lost connection would.
        dropped.Socket.Abort();
        // Waits for a different socket object at the relay, so the old one still being open does
        // not count.
        await RelayFixture.WaitUntil(() => presence.IsConnected && relay.State.Find(publicId)!.Socket is { } s && s != dropped);
        Assert.Equal("Conectado", presence.WebSocketStatus);
    }
}
