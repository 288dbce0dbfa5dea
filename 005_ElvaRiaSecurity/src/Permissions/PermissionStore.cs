using System.Text.Json;

namespace ElvaRia.Security.Permissions;

/// <summary>
/// Devices remembered as trusted, kept in %AppData%\ElvaRia\trusted_devices.json (public id → display name).
/// </summary>
public sealed class PermissionStore : IPermissionStore
{
    private readonly string _filePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ElvaRia", "trusted_devices.json");

    public async Task<bool> IsTrustedAsync(string publicId, CancellationToken ct = default) =>
        (await ReadAsync(ct)).ContainsKey(publicId);

    public async Task TrustAsync(string publicId, string displayName, CancellationToken ct = default)
    {
        var trusted = await ReadAsync(ct);
        trusted[publicId] = displayName;
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
        await File.WriteAllTextAsync(_filePath, JsonSerializer.Serialize(trusted), ct);
    }

    private async Task<Dictionary<string, string>> ReadAsync(CancellationToken ct)
    {
        if (!File.Exists(_filePath)) return new();
        var json = await File.ReadAllTextAsync(_filePath, ct);
        return JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new();
    }
}
