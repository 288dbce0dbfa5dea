/*
 * Lists the message kinds in one enum, grouped by feature: handshake signals, video, input,
 * clipboard, file transfer, relay, unattended access, file sync, audio, heartbeat and relay
 * extras.
 */
namespace ElvaRia.Core.Enums;

public enum MessageType
{
    // Hand sinyalleri
    DeviceRegister,
    DevicePresence,
    SessionRequest,
    SessionPending,
    SessionAccept,
    SessionDecline,
    SessionEnd,

    // Video
    ScreenFrame,

    // Input
    MouseEvent,
    KeyboardEvent,

    // Clipboard
    Clipboard,

    // Dosya transferi
    FileStart,
    FileChunk,
    FileEnd,
    FileCancel,
    FileBrowseRequest,
    FileBrowseResponse,
    FileRequest,

    // Relay
    RelayRequest,
    RelayResponse,

    // Unattended
    UnattendedAccessEnable,
    UnattendedAccessDisable,
    UnattendedAuthRequest,
    UnattendedAuthResponse,

    // File Sync
    FilesyncStart,
    FilesyncScanRequest,
    FilesyncScanResponse,
    FilesyncDiff,
    FilesyncFileStart,
    FilesyncFileChunk,
    FilesyncFileEnd,
    FilesyncConflict,
    FilesyncComplete,
    FilesyncCancel,

    // Ses
    AudioFrame,

    // Heartbeat
    Ping,
    Pong,

    // Relay extras
    PowerShellCommand,
    PowerShellResult,
    ClipboardSet,
    ClipboardGet,
    ClipboardContent,
    Frame,
    MonitorList,
    MonitorSelect,
    QualityChange,

    /// <summary>
    /// Members take implicit values from 0 in declaration order, so inserting or reordering members
    /// shifts the value of every later one, including this last Unknown.
    /// </summary>
    Unknown
}
