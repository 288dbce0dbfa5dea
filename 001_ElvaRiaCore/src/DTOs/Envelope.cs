/*
 * Wraps a protocol message in one JSON shape: a type, session and device ids, a Unix-seconds
 * timestamp and an untyped payload. Create turns a typed payload into a JsonElement. ToBytes and
 * Parse move the whole envelope to and from UTF-8. GetPayload reads the payload back as a chosen
 * class. All of them use the shared JsonDefaults options.
 */
using System.Text.Json;
using ElvaRia.Core.Enums;
using ElvaRia.Core.Helpers;

namespace ElvaRia.Core.DTOs;

public sealed class Envelope
{
    public MessageType Type { get; set; }
    public string? SessionId { get; set; }
    public string? FromDeviceId { get; set; }
    public string? ToDeviceId { get; set; }
    public long Timestamp { get; set; }
    public JsonElement? Payload { get; set; }

    public static Envelope Create(
        MessageType type,
        string? fromDeviceId,
        string? toDeviceId,
        string? sessionId,
        object? payload = null)
    {
        JsonElement? el = null;
        if (payload is not null)
        {
            // Serializing and then reparsing stores the payload already in its snake_case wire
            // form, not as the caller's CLR object.
            var bytes = JsonSerializer.SerializeToUtf8Bytes(payload, JsonDefaults.Options);
            el = JsonSerializer.Deserialize<JsonElement>(bytes);
        }

        return new Envelope
        {
            Type = type,
            FromDeviceId = fromDeviceId,
            ToDeviceId = toDeviceId,
            SessionId = sessionId,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            Payload = el
        };
    }

    /// <summary>
    /// Throws JsonException if Type has no wire name, for example MessageType.Unknown.
    /// </summary>
    public byte[] ToBytes() => JsonSerializer.SerializeToUtf8Bytes(this, JsonDefaults.Options);

    public static Envelope? Parse(ReadOnlySpan<byte> data)
    {
        try
        {
            return JsonSerializer.Deserialize<Envelope>(data, JsonDefaults.Options);
        }
        catch
        {
            // Any failure, including malformed JSON, yields null, so callers must check for null.
            return null;
        }
    }

    public T? GetPayload<T>() where T : class
    {
        // A missing or JSON-null payload returns null instead of throwing.
        if (Payload is null || Payload.Value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            return null;

        return JsonSerializer.Deserialize<T>(Payload.Value, JsonDefaults.Options);
    }
}
