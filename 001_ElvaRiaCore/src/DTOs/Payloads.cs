/*
 * Typed bodies carried inside Envelope.Payload for screen frames, input, audio, clipboard, file
 * transfer, remote browsing and filesync scans. Binary content travels in string Data fields.
 * Request and transfer ids default to a fresh 32-hex-digit GUID, so a new request gets a unique id
 * without the caller setting one. With the shared options, the names go on the wire in snake_case.
 */
using System.Text.Json.Serialization;
using ElvaRia.Core.Constants;

namespace ElvaRia.Core.DTOs;

public sealed class ScreenFramePayload
{
    public string Format { get; set; } = ProtocolConstants.FrameFormatJpeg;
    public string Data { get; set; } = "";
    public int Width { get; set; }
    public int Height { get; set; }
    public long Sequence { get; set; }
    public int MonitorIndex { get; set; }
}

/// <summary>
/// X and Y are pixels of the remote frame; Delta is the wheel amount.
/// </summary>
public sealed class MouseEventPayload
{
    public string Action { get; set; } = "";
    public int X { get; set; }
    public int Y { get; set; }
    public string? Button { get; set; }
    public int Delta { get; set; }
}

public sealed class KeyboardEventPayload
{
    public string Action { get; set; } = "";
    public int KeyCode { get; set; }
    public int Modifiers { get; set; }
}

/// <summary>Data is base64 PCM.</summary>
public sealed class AudioFramePayload
{
    public string Data { get; set; } = "";
}

public sealed class ClipboardPayload
{
    public string Text { get; set; } = "";
    public string Format { get; set; } = "text";
}

public sealed class FileChunkPayload
{
    public string TransferId { get; set; } = "";
    public int Index { get; set; }
    public string Data { get; set; } = "";
}

public sealed class FileEndPayload
{
    public string TransferId { get; set; } = "";
    public string Hash { get; set; } = "";
}

public sealed class FileCancelPayload
{
    public string TransferId { get; set; } = "";
}

public sealed class FileBrowseRequestPayload
{
    /// <summary>
    /// Each new instance gets its own id, so a response can be matched by RequestId. A deserialized
    /// request keeps the id from the JSON, because the setter overwrites the initializer.
    /// </summary>
    public string RequestId { get; set; } = Guid.NewGuid().ToString("N");
    public string Path { get; set; } = "";
}

public sealed class RemoteFileEntry
{
    public string Name { get; set; } = "";
    public long Size { get; set; }
    public bool IsDirectory { get; set; }
    public long ModifiedUtc { get; set; }
}

public sealed class FileBrowseResponsePayload
{
    public string RequestId { get; set; } = "";
    public string Path { get; set; } = "";
    public List<RemoteFileEntry> Entries { get; set; } = new();
    /// <summary>
    /// When null, the shared JSON options leave it out of the output.
    /// </summary>
    public string? Error { get; set; }
}

public sealed class FileRequestPayload
{
    /// <summary>
    /// A fresh id is made per instance, as in FileBrowseRequestPayload, unless the JSON supplies
    /// one.
    /// </summary>
    public string TransferId { get; set; } = Guid.NewGuid().ToString("N");
    public string RemotePath { get; set; } = "";
}

public sealed class FilesyncScanRequestPayload
{
    public string SyncId { get; set; } = "";
    public string RootPath { get; set; } = "";
}

public sealed class FilesyncScanEntry
{
    public string RelativePath { get; set; } = "";
    public long Size { get; set; }
    public long ModifiedUtc { get; set; }
    /// <summary>
    /// Nullable, so the entry is written without a hash field when Hash is null.
    /// </summary>
    public string? Hash { get; set; }
}

public sealed class FilesyncScanResponsePayload
{
    public string SyncId { get; set; } = "";
    public List<FilesyncScanEntry> Entries { get; set; } = new();
}
