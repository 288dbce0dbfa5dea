/*
 * Registers the services and clients with a DI container, all as singletons. Within one provider,
 * each type therefore resolves to one shared instance; for example, PresenceService, RelayService
 * and SessionHistoryService receive the same socket clients, RelayManager and SessionService.
 * ConfigureElvaRia copies selected fields of a given options object into the options system, so
 * constructors that take IOptions<ElvaRiaOptions> read them through Value.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using ElvaRia.Core.Models;
using ElvaRia.Networking.Api;
using ElvaRia.Networking.Relay;
using ElvaRia.Networking.WebSocket;
using ElvaRia.ScreenCapture.Services;
using ElvaRia.Security.Crypto;
using ElvaRia.Security.DeviceIdentity;
using ElvaRia.Security.Permissions;
using ElvaRia.RemoteControl.Simulation;

namespace ElvaRia.Services;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddElvaRiaServices(this IServiceCollection services)
    {
        // API
        services.AddSingleton<IApiEndpointResolver, ApiEndpointResolver>();
        services.AddSingleton<ElvaRiaApiClient>();

        // Security
        services.AddSingleton<IDeviceIdentityRepository, DeviceIdentityRepository>();
        services.AddSingleton<IPermissionStore, PermissionStore>();
        services.AddSingleton<ISessionCrypto, NoOpSessionCrypto>();

        // WebSocket & Relay
        services.AddSingleton<DeviceWebSocketClient>();
        services.AddSingleton<SessionWebSocketClient>();
        services.AddSingleton<RelayManager>();
        services.AddSingleton<RelayService>();

        // Domain services
        services.AddSingleton<DeviceService>();
        // When first resolved, the constructor starts the reconnect worker; as a singleton it runs
        // one worker per provider.
        services.AddSingleton<PresenceService>();
        services.AddSingleton<SessionService>();
        services.AddSingleton<SettingsService>();
        services.AddSingleton<IScreenCaptureService, WindowsScreenCaptureService>();
        services.AddSingleton<RemoteInputInjector>();
        services.AddSingleton<ClipboardService>();
        services.AddSingleton<FileTransferService>();
        services.AddSingleton<FileSyncService>();
        services.AddSingleton<UnattendedAccessService>();
        // Constructing it creates the data directories and starts loading the history file at
        // once.
        services.AddSingleton<SessionHistoryService>();

        return services;
    }

    public static IServiceCollection ConfigureElvaRia(this IServiceCollection services, ElvaRiaOptions options)
    {
        // The lambda holds a reference to options and runs when the options value is first built,
        // so changes made to that object before then are seen.
        services.Configure<ElvaRiaOptions>(e =>
        {
            e.ApiBaseUrls = options.ApiBaseUrls;
            e.AppVersion = options.AppVersion;
            // These two values set the ping interval and the starting reconnect delay used by
            // PresenceService.
            e.HeartbeatIntervalSeconds = options.HeartbeatIntervalSeconds;
            e.ReconnectDelaySeconds = options.ReconnectDelaySeconds;
            e.DefaultFps = options.DefaultFps;
            // Fields not copied here keep their defaults in the configured options.
            e.DefaultJpegQuality = options.DefaultJpegQuality;
        });

        return services;
    }
}
