using Identity = ElvaRia.Core.Models.DeviceIdentity;

namespace ElvaRia.Security.DeviceIdentity;

public interface IDeviceIdentityRepository
{
    Task<Identity?> LoadAsync(CancellationToken ct = default);
    Task SaveAsync(Identity identity, CancellationToken ct = default);
}
