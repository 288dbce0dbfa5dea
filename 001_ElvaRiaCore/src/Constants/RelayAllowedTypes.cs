/*
 * Lists the message types the relay may forward and tests membership. Device registration,
 * presence, session control, unattended access, ping/pong and most filesync types are left out, so
 * IsAllowed returns false for them. FilesyncFileChunk is the only filesync type in the set.
 */
using System.Collections.Generic;
using ElvaRia.Core.Enums;

namespace ElvaRia.Core.Constants;

/// <summary>
/// The lookup is a plain HashSet check with the enum's default equality.
/// </summary>
public static class RelayAllowedTypes
{
    /// <summary>Message types that may be forwarded through the relay.</summary>
    public static readonly HashSet<MessageType> All = new()
    {
        MessageType.ScreenFrame,
        MessageType.MouseEvent,
        MessageType.KeyboardEvent,
        MessageType.Clipboard,
        MessageType.FileChunk,
        MessageType.FilesyncFileChunk,
        MessageType.RelayRequest,
        MessageType.RelayResponse,
        MessageType.FileStart,
        MessageType.FileEnd,
        MessageType.FileCancel,
        MessageType.FileBrowseRequest,
        MessageType.FileBrowseResponse,
        MessageType.FileRequest,
        MessageType.AudioFrame
    };

    /// <summary>Returns true if <paramref name="type"/> may be relayed.</summary>
    public static bool IsAllowed(MessageType type) => All.Contains(type);
}
