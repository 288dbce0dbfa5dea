namespace ElvaRia.Core.DTOs;

public sealed class RegisterDeviceRequest
{
    public string DeviceName { get; set; } = "";
    public string AppVersion { get; set; } = "";
}
