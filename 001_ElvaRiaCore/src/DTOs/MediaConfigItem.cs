namespace ElvaRia.Core.DTOs;

public sealed class MediaConfigItem
{
}
