using ElvaRia.App;
using ElvaRia.Core.Models;
using ElvaRia.RelayServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace ElvaRia.Tests;

/// <summary>The relay stand-in, in this process on a free loopback port.</summary>
public sealed class RelayFixture : IAsyncLifetime
{
    private WebApplication? _app;

    public string Url { get; private set; } = "";

    public RelayState State => _app!.Services.GetRequiredService<RelayState>();

    public async Task InitializeAsync()
    {
        // Port 0 makes the system pick a free port, and Url reads the real one back after start.
        _app = RelayApp.Create(new[] { "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning" });
        await _app.StartAsync();
        Url = _app.Urls.First();
    }

    public async Task DisposeAsync() => await _app!.DisposeAsync();

    /// <summary>One device's services, joined as the start joins them, in a fresh ApplicationData
    /// unless <paramref name="keepAppData"/>.</summary>
    public ServiceProvider BuildDevice(bool keepAppData = false)
    {
        // A fresh ApplicationData makes the device register anew instead of loading a saved
        // identity.
        if (!keepAppData) TestSetup.UseFreshAppData();
        // One-second heartbeat and reconnect delays keep reconnects well inside WaitUntil's 10 s
        // default.
        var options = new ElvaRiaOptions { ApiBaseUrls = new[] { Url }, HeartbeatIntervalSeconds = 1, ReconnectDelaySeconds = 1 };
        return ConsoleClient.CreateServices(options, _ => { }).BuildServiceProvider();
    }

    /// <summary>
    /// Polls every 50 ms. The last assert evaluates the condition again, so a timeout fails the
    /// test.
    /// </summary>
    public static async Task WaitUntil(Func<bool> condition, int seconds = 10)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition() && DateTime.UtcNow < until)
            await Task.Delay(50);
        Assert.True(condition());
    }
}
