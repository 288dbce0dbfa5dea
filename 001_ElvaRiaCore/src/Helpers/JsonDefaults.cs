/*
 * Builds the single JSON configuration the protocol types share, and the converter that maps
 * MessageType values to snake_case wire strings. Options is created once and reused, while Create
 * returns a separate new instance. The converter writes only types in its table. On read it tries
 * exact names first, then aliases, then a few substring guesses, and otherwise returns Unknown.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using ElvaRia.Core.Enums;

namespace ElvaRia.Core.Helpers;

public static class JsonDefaults
{
    public static JsonSerializerOptions Options { get; } = Create();

    public static JsonSerializerOptions Create()
    {
        // Properties are written in snake_case and matched case-insensitively on read; null
        // properties are skipped on write.
        return new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Converters =
            {
                new MessageTypeJsonConverter(),
                new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower, allowIntegerValues: true)
            }
        };
    }
}

public sealed class MessageTypeJsonConverter : JsonConverter<MessageType>
{
    private static readonly Dictionary<MessageType, string> ToWire = new()
    {
        [MessageType.DeviceRegister] = "device_register",
        [MessageType.DevicePresence] = "device_presence",
        [MessageType.SessionRequest] = "session_request",
        [MessageType.SessionPending] = "session_pending",
        [MessageType.SessionAccept] = "session_accept",
        [MessageType.SessionDecline] = "session_decline",
        [MessageType.SessionEnd] = "session_end",
        [MessageType.ScreenFrame] = "screen_frame",
        [MessageType.MouseEvent] = "mouse_event",
        [MessageType.KeyboardEvent] = "keyboard_event",
        [MessageType.Clipboard] = "clipboard",
        [MessageType.FileStart] = "file_start",
        [MessageType.FileChunk] = "file_chunk",
        [MessageType.FileEnd] = "file_end",
        [MessageType.FileCancel] = "file_cancel",
        [MessageType.FileBrowseRequest] = "file_browse_request",
        [MessageType.FileBrowseResponse] = "file_browse_response",
        [MessageType.FileRequest] = "file_request",
        [MessageType.RelayRequest] = "relay_request",
        [MessageType.RelayResponse] = "relay_response",
        [MessageType.UnattendedAccessEnable] = "unattended_access_enable",
        [MessageType.UnattendedAccessDisable] = "unattended_access_disable",
        [MessageType.UnattendedAuthRequest] = "unattended_auth_request",
        [MessageType.UnattendedAuthResponse] = "unattended_auth_response",
        [MessageType.FilesyncStart] = "filesync_start",
        [MessageType.FilesyncScanRequest] = "filesync_scan_request",
        [MessageType.FilesyncScanResponse] = "filesync_scan_response",
        [MessageType.FilesyncDiff] = "filesync_diff",
        [MessageType.FilesyncFileStart] = "filesync_file_start",
        [MessageType.FilesyncFileChunk] = "filesync_file_chunk",
        [MessageType.FilesyncFileEnd] = "filesync_file_end",
        [MessageType.FilesyncConflict] = "filesync_conflict",
        [MessageType.FilesyncComplete] = "filesync_complete",
        [MessageType.FilesyncCancel] = "filesync_cancel",
        [MessageType.AudioFrame] = "audio_frame",
        [MessageType.Ping] = "ping",
        [MessageType.Pong] = "pong"
    };

    /// <summary>
    /// Exact, case-sensitive reverse of ToWire. ToDictionary would throw during type initialization
    /// if two types shared one wire string.
    /// </summary>
    private static readonly Dictionary<string, MessageType> FromWire =
        ToWire.ToDictionary(kv => kv.Value, kv => kv.Key, StringComparer.Ordinal);

    /// <summary>
    /// Extra inbound names that map onto existing types. Write never emits them, so reading
    /// "session_status" and writing it back gives "session_accept".
    /// </summary>
    private static readonly Dictionary<string, MessageType> Aliases = new(StringComparer.Ordinal)
    {
        ["session_accepted"] = MessageType.SessionAccept,
        ["session_declined"] = MessageType.SessionDecline,
        ["session_ended"] = MessageType.SessionEnd,
        ["session_updated"] = MessageType.SessionAccept,
        ["session_status"] = MessageType.SessionAccept,
        ["session_active"] = MessageType.SessionAccept,
    };

    public static bool TryParse(string? wire, out MessageType type)
    {
        // Null becomes the empty string, which matches no entry.
        if (FromWire.TryGetValue(wire ?? "", out type))
            return true;

        if (Aliases.TryGetValue(wire ?? "", out type))
            return true;

        // On failure the out value is DeviceRegister, so callers must rely on the bool, not the
        // value.
        type = MessageType.DeviceRegister;
        return false;
    }

    public override MessageType Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var s = reader.GetString() ?? "";
        if (TryParse(s, out var t))
            return t;

        // Unknown session-control values must not break registration WebSocket listeners.
        if (s.Contains("accept", StringComparison.OrdinalIgnoreCase))
            return MessageType.SessionAccept;
        // This runs after the accept test, so a string containing both words maps to
        // SessionAccept.
        if (s.Contains("declin", StringComparison.OrdinalIgnoreCase))
            return MessageType.SessionDecline;
        // Both words are required. "SESSION_END" misses the case-sensitive table but maps to
        // SessionEnd here, while "weekend" falls through to Unknown.
        if (s.Contains("end", StringComparison.OrdinalIgnoreCase) && s.Contains("session", StringComparison.OrdinalIgnoreCase))
            return MessageType.SessionEnd;

        // Returns Unknown instead of throwing; Write would then throw for it, since Unknown has no
        // ToWire entry.
        return MessageType.Unknown;
    }

    public override void Write(Utf8JsonWriter writer, MessageType value, JsonSerializerOptions options)
    {
        if (!ToWire.TryGetValue(value, out var s))
            throw new JsonException($"Unknown message type: {value}");

        writer.WriteStringValue(s);
    }
}
