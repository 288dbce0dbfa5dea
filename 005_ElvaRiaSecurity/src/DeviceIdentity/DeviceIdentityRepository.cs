using System.Text.Json;
using Identity = ElvaRia.Core.Models.DeviceIdentity;

namespace ElvaRia.Security.DeviceIdentity;

/// <summary>
/// Keeps the device identity as JSON in %AppData%\ElvaRia\device.dat.
/// </summary>
public sealed class DeviceIdentityRepository : IDeviceIdentityRepository
{
    private readonly string _filePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ElvaRia", "device.dat");

    /// <summary>Null when the file is missing or unreadable.</summary>
    public async Task<Identity?> LoadAsync(CancellationToken ct = default)
    {
        try
        {
            await using var stream = File.OpenRead(_filePath);
            return await JsonSerializer.DeserializeAsync<Identity>(stream, cancellationToken: ct);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    public async Task SaveAsync(Identity identity, CancellationToken ct = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
        await using var stream = File.Create(_filePath);
        await JsonSerializer.SerializeAsync(stream, identity, cancellationToken: ct);
    }
}
