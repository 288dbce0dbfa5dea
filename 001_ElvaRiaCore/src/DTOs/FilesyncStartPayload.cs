/*
 * Payload naming a sync run and the root directory it covers.
 */
namespace ElvaRia.Core.DTOs;

public sealed class FilesyncStartPayload
{
    public string SyncId { get; set; } = "";
    public string RootPath { get; set; } = "";
}
