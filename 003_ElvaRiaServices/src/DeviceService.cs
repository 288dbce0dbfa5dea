using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ElvaRia.Core.DTOs;
using ElvaRia.Core.Models;
using ElvaRia.Networking.Api;
using ElvaRia.Security.DeviceIdentity;

namespace ElvaRia.Services;

/// <summary>
/// Holds this device's identity: loaded from device.dat, or registered anonymously on first run.
/// </summary>
public sealed class DeviceService
{
    private readonly IDeviceIdentityRepository _repository;
    private readonly ElvaRiaApiClient _api;
    private readonly IApiEndpointResolver _resolver;
    private readonly ElvaRiaOptions _options;
    private readonly ILogger<DeviceService> _log;

    public DeviceService(
        IDeviceIdentityRepository repository,
        ElvaRiaApiClient api,
        IApiEndpointResolver resolver,
        IOptions<ElvaRiaOptions> options,
        ILogger<DeviceService> log)
    {
        _repository = repository;
        _api = api;
        _resolver = resolver;
        _options = options.Value;
        _log = log;
    }

    public DeviceIdentity? Current { get; private set; }

    public async Task InitializeAsync(CancellationToken ct = default)
    {
        var identity = await _repository.LoadAsync(ct);
        if (identity is null || !identity.IsValidForConnection)
        {
            var registered = await _api.RegisterDeviceAsync(new RegisterDeviceRequest
            {
                DeviceName = Environment.MachineName,
                AppVersion = _options.AppVersion
            }, ct);

            identity = new DeviceIdentity
            {
                DeviceId = registered.ResolvedDeviceId,
                PublicId = registered.PublicId,
                DeviceName = Environment.MachineName,
                RegisteredAt = DateTime.UtcNow
            };
            Apply(identity, registered);
            await _repository.SaveAsync(identity, ct);
            _log.LogInformation("Device registered: {PublicId}", identity.PublicId);
        }

        Current = identity;
    }

    /// <summary>"Atualizar credenciais": a new token and temporary password for this device.</summary>
    public async Task RefreshCredentialsAsync(CancellationToken ct = default)
    {
        var identity = Current ?? throw new InvalidOperationException("Device not initialized.");
        var refreshed = await _api.RefreshCredentialsAsync(identity.PublicId, identity.DeviceId, ct);
        Apply(identity, refreshed);
        await _repository.SaveAsync(identity, ct);
    }

    private void Apply(DeviceIdentity identity, RegisterDeviceResponse response)
    {
        identity.WsToken = response.ResolvedAuthToken;
        identity.UseLegacyDeviceWebSocket = response.UsesLegacyDeviceWebSocket;
        identity.TempPassword = response.TempPassword;
        identity.ApiBaseUrl = _resolver.ActiveBaseUrl;
    }
}
