using ElvaRia.Core.Constants;

namespace ElvaRia.Core.Models;

public sealed class UserSettings
{
    public bool AutoStart { get; set; }
    /// <summary>
    /// These defaults match ElvaRiaOptions, both taken from ProtocolConstants.
    /// </summary>
    public int JpegQuality { get; set; } = ProtocolConstants.DefaultJpegQuality;
    public int TargetFps { get; set; } = ProtocolConstants.DefaultFps;
    public bool DarkTheme { get; set; } = true;
}
