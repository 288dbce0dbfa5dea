// In-memory state of the relay server stand-in: devices, sessions and their open sockets.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using ElvaRia.Core.Constants;
using ElvaRia.Core.DTOs;
using ElvaRia.Core.Enums;

namespace ElvaRia.RelayServer;

public sealed class RelayState
{
    /// <summary>Wrong passwords for one target before it is locked.</summary>
    public const int MaxWrongPasswords = 5;
    public static readonly TimeSpan LockTime = TimeSpan.FromSeconds(60);

    private readonly ConcurrentDictionary<string, RelayDevice> _devices = new();
    private readonly ConcurrentDictionary<string, RelaySession> _sessions = new();

    public int OnlineCount => _devices.Values.Count(d => d.Socket is not null);

    public RelayDevice Register(string deviceName)
    {
        while (true)
        {
            var device = new RelayDevice
            {
                Id = Guid.NewGuid().ToString("N"),
                PublicId = RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000).ToString(),
                DeviceName = deviceName
            };
            RenewCredentials(device);
            if (_devices.TryAdd(device.PublicId, device)) return device;
        }
    }

    public void RenewCredentials(RelayDevice device)
    {
        device.WsToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        device.TempPassword = RandomNumberGenerator.GetString("abcdefghjkmnpqrstuvwxyz23456789", 6);
    }

    public RelayDevice? Find(string? publicId) =>
        publicId is not null && _devices.TryGetValue(publicId.Replace(" ", "").Trim(), out var d) ? d : null;

    public RelaySession? FindSession(string id) => _sessions.TryGetValue(id, out var s) ? s : null;

    /// <summary>The device named by X-Device-Public-ID whose token matches X-Device-Token.</summary>
    public RelayDevice? Authenticate(HttpRequest req)
    {
        var device = Find(req.Headers[ProtocolConstants.DevicePublicIdHeader]);
        return device is not null && device.WsToken == req.Headers[ProtocolConstants.DeviceTokenHeader] ? device : null;
    }

    /// <summary>WebSocket credentials: ws_token, or the legacy public_id + device_id.</summary>
    public RelayDevice? FromQuery(IQueryCollection query)
    {
        string? token = query["ws_token"];
        if (!string.IsNullOrEmpty(token))
            return _devices.Values.FirstOrDefault(d => d.WsToken == token);

        var device = Find(query["public_id"]);
        return device is not null && device.Id == query["device_id"] ? device : null;
    }

    /// <summary>
    /// The target's temporary password, or in unattended mode its unattended password while enabled.
    /// Too many wrong ones lock the target for a while.
    /// </summary>
    public (int Status, string? Error, TimeSpan? RetryAfter) CheckPassword(RelayDevice target, string password, string? mode)
    {
        lock (target)
        {
            var wait = target.LockedUntil - DateTimeOffset.UtcNow;
            if (wait > TimeSpan.Zero) return (429, null, wait);

            var unattended = mode == SessionTypes.ModeUnattended;
            if (unattended && !target.UnattendedEnabled)
                return (403, "Unattended access is not enabled on this device.", null);

            var expected = unattended ? target.UnattendedPassword : target.TempPassword;
            if (!string.IsNullOrEmpty(expected) && password == expected)
            {
                target.WrongPasswords = 0;
                return (200, null, null);
            }

            if (++target.WrongPasswords >= MaxWrongPasswords)
            {
                target.WrongPasswords = 0;
                target.LockedUntil = DateTimeOffset.UtcNow + LockTime;
            }
            return (401, "Wrong password.", null);
        }
    }

    public RelaySession OpenSession(RelayDevice controller, RelayDevice target, string sessionType, string? mode)
    {
        var session = new RelaySession
        {
            Id = Guid.NewGuid().ToString("N"),
            ControllerPublicId = controller.PublicId,
            TargetPublicId = target.PublicId,
            SessionType = sessionType,
            Mode = mode
        };
        _sessions[session.Id] = session;
        return session;
    }

    public Task NotifyAsync(RelayDevice? device, Envelope envelope) =>
        device?.Socket?.SendAsync(envelope.ToBytes()) ?? Task.CompletedTask;

    /// <summary>
    /// Reads envelopes until the socket closes: ping is answered with pong, anything else goes as it
    /// is to the peer that <paramref name="forwardTo"/> names, if any.
    /// </summary>
    public async Task PumpAsync(Peer peer, Func<Peer?>? forwardTo)
    {
        var buffer = new byte[64 * 1024];
        try
        {
            while (peer.Socket.State == WebSocketState.Open)
            {
                using var message = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await peer.Socket.ReceiveAsync(buffer, CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await peer.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
                        return;
                    }
                    message.Write(buffer, 0, result.Count);
                }
                while (!result.EndOfMessage);

                var bytes = message.ToArray();
                var envelope = Envelope.Parse(bytes);
                if (envelope?.Type == MessageType.Ping)
                    await peer.SendAsync(Envelope.Create(MessageType.Pong, null, envelope.FromDeviceId, envelope.SessionId).ToBytes());
                else if (envelope is not null && forwardTo?.Invoke() is { } other)
                    await other.SendAsync(bytes);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
        {
            // The other end went away.
        }
    }
}

public sealed class RelayDevice
{
    public required string Id { get; init; }
    public required string PublicId { get; init; }
    public string DeviceName { get; init; } = "";
    public string TempPassword { get; set; } = "";
    public string WsToken { get; set; } = "";
    public bool UnattendedEnabled { get; set; }
    public string? UnattendedPassword { get; set; }
    public int WrongPasswords { get; set; }
    public DateTimeOffset LockedUntil { get; set; }
    /// <summary>The open /ws/device socket, if any.</summary>
    public Peer? Socket { get; set; }
}

public sealed class RelaySession
{
    private Peer? _controller;
    private Peer? _target;

    public required string Id { get; init; }
    public required string ControllerPublicId { get; init; }
    public required string TargetPublicId { get; init; }
    public string SessionType { get; init; } = SessionTypes.RemoteDesktop;
    public string? Mode { get; init; }
    public string Status { get; set; } = "pending";
    public string WsPath => $"/ws/session/{Id}";

    public bool HasParty(string publicId) => publicId == ControllerPublicId || publicId == TargetPublicId;

    public Peer? GetPeer(bool controller) => controller ? _controller : _target;

    public void SetPeer(bool controller, Peer peer)
    {
        if (controller) _controller = peer; else _target = peer;
    }

    public void ClearPeer(bool controller, Peer peer)
    {
        if (controller && _controller == peer) _controller = null;
        if (!controller && _target == peer) _target = null;
    }
}

/// <summary>One accepted WebSocket; sends go one at a time.</summary>
public sealed class Peer(WebSocket socket)
{
    private readonly SemaphoreSlim _sendGate = new(1, 1);

    public WebSocket Socket { get; } = socket;

    public async Task SendAsync(byte[] bytes)
    {
        await _sendGate.WaitAsync();
        try
        {
            if (Socket.State == WebSocketState.Open)
                await Socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (WebSocketException)
        {
            // A closing socket drops what is sent to it.
        }
        finally
        {
            _sendGate.Release();
        }
    }
}
