using System.Collections.Concurrent;
using ElvaRia.App;
using ElvaRia.Core.Enums;
using ElvaRia.Core.Models;
using ElvaRia.Networking.WebSocket;
using ElvaRia.Services;
using Microsoft.Extensions.DependencyInjection;

namespace ElvaRia.Tests;

/// <summary>Two devices, each joined and started as the console program does, against the relay stand-in.</summary>
public class SessionTests(RelayFixture relay) : IClassFixture<RelayFixture>
{
    private sealed record Device(ServiceProvider Services, ConsoleClient Client, StringWriter Output) : IAsyncDisposable
    {
        public SessionService Sessions => Services.GetRequiredService<SessionService>();
        public DeviceIdentity Me => Services.GetRequiredService<DeviceService>().Current!;
        public ValueTask DisposeAsync() => Services.DisposeAsync();
    }

    private async Task<Device> StartDevice()
    {
        var services = relay.BuildDevice();
        var output = new StringWriter();
        var client = new ConsoleClient(services, output);
        await client.StartAsync();
        return new Device(services, client, output);
    }

    private static Task Connect(Device controller, Device target, string password, string mode = "") =>
        controller.Client.ExecuteAsync($"connect {target.Me.PublicId} {password} {mode}");

    private static async Task BothActive(Device controller, Device target) =>
        await RelayFixture.WaitUntil(() =>
            controller.Sessions.State == SessionState.Active && target.Sessions.State == SessionState.Active);

    private static async Task EndAndWait(Device controller, Device target)
    {
        await controller.Client.ExecuteAsync("end");
        await RelayFixture.WaitUntil(() =>
            controller.Sessions.State == SessionState.Idle && target.Sessions.State == SessionState.Idle);
    }

    [Fact]
    public async Task Session_carries_frames_and_input_then_lands_in_the_controllers_history()
    {
        await using var target = await StartDevice();
        await using var controller = await StartDevice();
        var history = controller.Services.GetRequiredService<SessionHistoryService>();
        var arrived = new ConcurrentQueue<MessageType>();
        // Subscribed before connecting, so no early envelope is missed.
        target.Services.GetRequiredService<SessionWebSocketClient>().EnvelopeReceived += (_, e) => arrived.Enqueue(e.Type);

        await Connect(controller, target, target.Me.TempPassword);
        await RelayFixture.WaitUntil(() => target.Sessions.PendingRequest is not null);
        Assert.Contains($"Incoming session from {controller.Me.PublicId}", target.Output.ToString());
        await target.Client.ExecuteAsync("accept");
        await BothActive(controller, target);
        Assert.Equal((SessionRole.Controller, SessionRole.Target), (controller.Sessions.Role, target.Sessions.Role));
        await RelayFixture.WaitUntil(() => controller.Client.FramesReceived > 0);

        await controller.Client.ExecuteAsync("mouse click 10 20 left");
        await controller.Client.ExecuteAsync("key press 65 2");
        await RelayFixture.WaitUntil(() => arrived.Contains(MessageType.MouseEvent) && arrived.Contains(MessageType.KeyboardEvent));

        await EndAndWait(controller, target);
        await RelayFixture.WaitUntil(() => history.Entries.Any(e => e.PeerPublicId == target.Me.PublicId));
        var entry = history.Entries.First(e => e.PeerPublicId == target.Me.PublicId);
        Assert.Equal("Controller", entry.Role);
        Assert.True(File.Exists(entry.ThumbnailPath));
    }

    [Fact]
    public async Task Session_socket_reconnects_after_the_server_drops_it_and_handles_each_frame_once()
    {
        await using var target = await StartDevice();
        await using var controller = await StartDevice();
        var sequences = new ConcurrentQueue<long>();
        // Subscribed before connecting, so every frame's sequence is seen.
        controller.Sessions.FrameReceived += (_, f) => sequences.Enqueue(f.Sequence);

        await Connect(controller, target, target.Me.TempPassword);
        await RelayFixture.WaitUntil(() => target.Sessions.PendingRequest is not null);
        await target.Client.ExecuteAsync("accept");
        await BothActive(controller, target);
        var session = relay.State.FindSession(controller.Sessions.SessionId!)!;
        await RelayFixture.WaitUntil(() => session.GetPeer(controller: true) is not null && !sequences.IsEmpty);

        var dropped = session.GetPeer(controller: true)!;
        dropped.Socket.Abort();
        // A different peer object means the controller reconnected, not that the old socket was
        // kept.
        await RelayFixture.WaitUntil(() => session.GetPeer(controller: true) is { } p && p != dropped);
        var before = sequences.Count;
        // Frames must keep coming after the reconnect.
        await RelayFixture.WaitUntil(() => sequences.Count > before + 5);

        Assert.Equal(SessionState.Active, controller.Sessions.State);
        // No sequence may repeat, so no frame was handled twice across the reconnect.
        Assert.Equal(sequences.Count, sequences.Distinct().Count());
        await EndAndWait(controller, target);
    }

    [Fact]
    public async Task Decline_closes_the_controllers_session()
    {
        await using var target = await StartDevice();
        await using var controller = await StartDevice();
        var closed = false;
        controller.Sessions.SessionClosed += (_, _) => closed = true;

        await Connect(controller, target, target.Me.TempPassword);
        await RelayFixture.WaitUntil(() => target.Sessions.PendingRequest is not null && controller.Sessions.State == SessionState.Pending);
        await target.Client.ExecuteAsync("decline");

        await RelayFixture.WaitUntil(() => closed);
        Assert.Equal((SessionState.Idle, SessionState.Idle), (controller.Sessions.State, target.Sessions.State));
    }

    [Fact]
    public async Task Remembered_controller_is_accepted_without_asking()
    {
        await using var target = await StartDevice();
        await using var controller = await StartDevice();

        await Connect(controller, target, target.Me.TempPassword);
        await RelayFixture.WaitUntil(() => target.Sessions.PendingRequest is not null);
        await target.Client.ExecuteAsync("accept remember");
        await BothActive(controller, target);
        await EndAndWait(controller, target);

        // No accept command here: the remembered controller must be accepted automatically.
        await Connect(controller, target, target.Me.TempPassword);
        await BothActive(controller, target);
        await EndAndWait(controller, target);

        // An unattended request from it is accepted once, and the session carries frames.
        await target.Client.ExecuteAsync("unattended on s3cret");
        await Connect(controller, target, "s3cret", "unattended");
        await BothActive(controller, target);
        var frames = controller.Client.FramesReceived;
        await RelayFixture.WaitUntil(() => controller.Client.FramesReceived > frames + 5);
        Assert.Contains("Session from remembered device", target.Output.ToString());
        await EndAndWait(controller, target);

        // An automatic accept that the relay refuses ends the request instead of leaving it pending.
        var atRelay = relay.State.Find(target.Me.PublicId)!;
        // Renewing at the relay also replaces the target's ws token. The relay then refuses the
        // target's automatic accept.
        relay.State.RenewCredentials(atRelay);
        // Counts the messages so far, so the wait below sees a new one.
        var remembered = target.Output.ToString().Split("Session from remembered device").Length;
        await Connect(controller, target, atRelay.TempPassword);
        await RelayFixture.WaitUntil(() => target.Output.ToString().Split("Session from remembered device").Length > remembered);
        await RelayFixture.WaitUntil(() => target.Sessions.State == SessionState.Idle);
    }

    [Fact]
    public async Task Request_during_a_running_session_leaves_that_session_running()
    {
        await using var target = await StartDevice();
        await using var controller = await StartDevice();
        await using var other = await StartDevice();
        var requests = 0;
        // Counted at the device socket, because the session service shows nothing of the second
        // request.
        target.Services.GetRequiredService<PresenceService>().DeviceSocket.SessionRequestReceived += (_, _) => Interlocked.Increment(ref requests);

        await Connect(controller, target, target.Me.TempPassword);
        await RelayFixture.WaitUntil(() => target.Sessions.PendingRequest is not null);
        await target.Client.ExecuteAsync("accept");
        await BothActive(controller, target);
        var sessionId = target.Sessions.SessionId;

        await Connect(other, target, target.Me.TempPassword);
        // Two requests: the controller's first one and the other device's.
        await RelayFixture.WaitUntil(() => requests == 2);
        Assert.Equal((SessionState.Active, SessionRole.Target, sessionId),
            (target.Sessions.State, target.Sessions.Role, target.Sessions.SessionId));
        // The second request must not be offered to the user while a session runs.
        Assert.DoesNotContain($"Incoming session from {other.Me.PublicId}", target.Output.ToString());
        await EndAndWait(controller, target);
    }

    [Fact]
    public async Task Unattended_request_gets_through_with_its_password_only()
    {
        await using var target = await StartDevice();
        await using var controller = await StartDevice();
        await target.Client.ExecuteAsync("unattended on s3cret");

        await Connect(controller, target, "wrong", "unattended");
        // Connect awaits the relay's 401, so the error is already printed and the controller stays
        // idle.
        Assert.Contains("Error: Wrong password.", controller.Output.ToString());
        Assert.Equal(SessionState.Idle, controller.Sessions.State);

        await Connect(controller, target, "s3cret", "unattended");
        await BothActive(controller, target);
        await EndAndWait(controller, target);
    }
}
