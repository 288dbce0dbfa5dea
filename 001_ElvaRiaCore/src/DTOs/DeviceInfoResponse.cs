namespace ElvaRia.Core.DTOs;

/// <summary>What GET /devices/{public_id} answers.</summary>
public sealed class DeviceInfoResponse
{
    public string PublicId { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public bool Online { get; set; }
}
