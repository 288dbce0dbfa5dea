namespace ElvaRia.Security.Permissions;

public interface IPermissionStore
{
    Task<bool> IsTrustedAsync(string publicId, CancellationToken ct = default);
    Task TrustAsync(string publicId, string displayName, CancellationToken ct = default);
}
