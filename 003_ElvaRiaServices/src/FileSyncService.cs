namespace ElvaRia.Services;

public sealed class FileSyncService
{
}
