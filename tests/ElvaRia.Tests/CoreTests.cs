using System.Text;
using System.Text.Json;
using ElvaRia.Core.DTOs;
using ElvaRia.Core.Enums;
using ElvaRia.Core.Helpers;
using ElvaRia.Core.Models;

namespace ElvaRia.Tests;

public class CoreTests
{
    [Fact]
    public void Envelope_round_trips_with_wire_names_and_snake_case_payload()
    {
        // No destination device is given, so the output below must not name one.
        var env = Envelope.Create(MessageType.KeyboardEvent, "dev-1", null, "s-1",
            new KeyboardEventPayload { Action = "down", KeyCode = 65 });

        var json = Encoding.UTF8.GetString(env.ToBytes());
        Assert.Contains("\"type\":\"keyboard_event\"", json);
        Assert.Contains("\"key_code\":65", json);
        // A null destination is left out of the JSON instead of being written as null.
        Assert.DoesNotContain("to_device_id", json);

        var back = Envelope.Parse(env.ToBytes())!;
        Assert.Equal(MessageType.KeyboardEvent, back.Type);
        Assert.Equal("s-1", back.SessionId);
        Assert.Equal(65, back.GetPayload<KeyboardEventPayload>()!.KeyCode);
    }

    /// <summary>
    /// Several wire names map to one type. A name nobody lists parses to Unknown rather than
    /// failing.
    /// </summary>
    [Theory]
    [InlineData("audio_frame", MessageType.AudioFrame)]
    [InlineData("session_accepted", MessageType.SessionAccept)]
    [InlineData("session_ended", MessageType.SessionEnd)]
    [InlineData("peer_accepted_call", MessageType.SessionAccept)]
    [InlineData("request_declined", MessageType.SessionDecline)]
    [InlineData("end_of_session", MessageType.SessionEnd)]
    [InlineData("backend_ready", MessageType.Unknown)]
    public void Wire_names_aliases_and_fuzzy_session_reads(string wire, MessageType expected)
    {
        // Only the type is given, so every other envelope field may be absent.
        var env = Envelope.Parse(Encoding.UTF8.GetBytes($"{{\"type\":\"{wire}\"}}"));
        Assert.Equal(expected, env!.Type);
    }

    [Fact]
    public void Type_without_wire_name_is_refused_and_bad_json_parses_to_null()
    {
        // Frame has no wire name, so writing it throws. Reading malformed JSON gives null rather
        // than throwing.
        Assert.Throws<JsonException>(() => Envelope.Create(MessageType.Frame, null, null, null).ToBytes());
        Assert.Null(Envelope.Parse("{not json"u8));
        Assert.False(MessageTypeJsonConverter.TryParse("SESSION_END", out _));
    }

    /// <summary>
    /// Any one of these marks the response healthy: status "OK", success true, or both stores
    /// reported up. The "Ok" case shows store values are compared without case. One store missing
    /// or down makes it unhealthy.
    /// </summary>
    [Theory]
    [InlineData("{\"status\":\"OK\"}", true)]
    [InlineData("{\"success\":true}", true)]
    [InlineData("{\"data\":{\"postgres\":true,\"redis\":true}}", true)]
    [InlineData("{\"database\":\"ok\",\"redis\":\"Ok\"}", true)]
    [InlineData("{\"data\":{\"postgres\":true,\"redis\":false}}", false)]
    [InlineData("{\"database\":\"ok\"}", false)]
    [InlineData("{\"status\":\"degraded\",\"success\":false}", false)]
    public void Health_shapes(string json, bool healthy)
    {
        Assert.Equal(healthy, JsonSerializer.Deserialize<HealthResponse>(json, JsonDefaults.Options)!.IsHealthy());
    }

    [Fact]
    public void Resolved_members_pick_the_filled_alternative()
    {
        // This response has only id and temp_token, so those are used, and the device socket takes
        // the legacy credentials.
        var legacy = JsonSerializer.Deserialize<RegisterDeviceResponse>(
            "{\"id\":\"d-1\",\"public_id\":\"123\",\"temp_token\":\"tt\"}", JsonDefaults.Options)!;
        Assert.Equal("d-1", legacy.ResolvedDeviceId);
        Assert.Equal("tt", legacy.ResolvedAuthToken);
        Assert.True(legacy.UsesLegacyDeviceWebSocket);

        // When both are present, device_id wins over id and ws_token wins over temp_token.
        var modern = JsonSerializer.Deserialize<RegisterDeviceResponse>(
            "{\"id\":\"d-1\",\"device_id\":\"d-2\",\"ws_token\":\"wt\",\"temp_token\":\"tt\"}", JsonDefaults.Options)!;
        Assert.Equal("d-2", modern.ResolvedDeviceId);
        Assert.Equal("wt", modern.ResolvedAuthToken);
        Assert.False(modern.UsesLegacyDeviceWebSocket);

        // Status is compared without case, so "Started" counts as active.
        var session = JsonSerializer.Deserialize<SessionResponse>("{\"session_id\":\"s-9\",\"status\":\"Started\"}", JsonDefaults.Options)!;
        Assert.Equal("s-9", session.ResolvedId);
        Assert.True(session.IsActiveStatus);

        // to_public_id wins over target_public_id when both are sent.
        var request = JsonSerializer.Deserialize<SessionRequestPayload>(
            "{\"controller_public_id\":\"1\",\"to_public_id\":\"2\",\"target_public_id\":\"3\"}", JsonDefaults.Options)!;
        Assert.Equal("1", request.ResolvedFromPublicId);
        Assert.Equal("2", request.ResolvedToPublicId);

        // A new accept payload, with no status set, counts as accepted.
        Assert.True(new SessionAcceptPayload().IsAcceptedStatus);
        // Without a ws token, an identity can connect only if it uses the legacy socket.
        Assert.False(new DeviceIdentity { PublicId = "1", DeviceId = "d" }.IsValidForConnection);
        Assert.True(new DeviceIdentity { PublicId = "1", DeviceId = "d", UseLegacyDeviceWebSocket = true }.IsValidForConnection);
    }
}
