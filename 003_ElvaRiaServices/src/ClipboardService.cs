namespace ElvaRia.Services;

public sealed class ClipboardService
{
}
