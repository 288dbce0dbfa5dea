namespace ElvaRia.Services;

public sealed class FileTransferService
{
}
