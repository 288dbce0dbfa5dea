/*
 * Sends the unattended-access switch and its password to the server, identified by the registered
 * device's public id and token. Nothing is stored locally.
 */
using ElvaRia.Core.DTOs;
using ElvaRia.Core.Models;
using ElvaRia.Networking.Api;

namespace ElvaRia.Services;

/// <summary>Gerencia configuração de acesso não assistido (servidor como fonte de verdade).</summary>
public sealed class UnattendedAccessService
{
    private readonly DeviceService _devices;
    private readonly ElvaRiaApiClient _api;

    public UnattendedAccessService(DeviceService devices, ElvaRiaApiClient api)
    {
        _devices = devices;
        _api = api;
    }

    public async Task SetUnattendedAsync(bool enabled, string? password, CancellationToken ct = default)
    {
        // Throws before any network call when the device is not registered. A null password is
        // passed on unchanged.
        var device = _devices.Current ?? throw new InvalidOperationException("Not registered.");
        var payload = new UnattendedRequest
        {
            Enabled = enabled,
            Password = password
        };
        await _api.SetUnattendedAsync(device.PublicId, payload, device.WsToken, ct);
    }
}
