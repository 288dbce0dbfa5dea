using ElvaRia.Core.Constants;
using ElvaRia.Core.DTOs;
using ElvaRia.Core.Models;
using ElvaRia.ScreenCapture.Services;
using ElvaRia.ScreenStandIn;
using ElvaRia.Security.Permissions;
using ElvaRia.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ElvaRia.App;

/// <summary>
/// Starts one device's services and turns typed commands into their public calls.
/// </summary>
public sealed class ConsoleClient
{
    public const string Help =
        "Commands: connect <public_id> <password> [unattended] | accept [remember] | decline | end\n" +
        "          mouse <action> <x> <y> [button | wheel amount] | key <action> <key_code> [modifiers]\n" +
        "          unattended on <password> | unattended off | refresh | history | status | quit";

    private readonly IServiceProvider _services;
    private readonly TextWriter _out;
    private readonly DeviceService _devices;
    private readonly PresenceService _presence;
    private readonly SessionService _sessions;
    private int _framesReceived;

    public ConsoleClient(IServiceProvider services, TextWriter output)
    {
        _services = services;
        _out = TextWriter.Synchronized(output);
        _devices = services.GetRequiredService<DeviceService>();
        _presence = services.GetRequiredService<PresenceService>();
        _sessions = services.GetRequiredService<SessionService>();

        _sessions.IncomingSession += OnIncomingSession;
        _sessions.StateChanged += (_, _) => _out.WriteLine($"Session: {_sessions.State} ({_sessions.Role})");
        _sessions.SessionClosed += (_, _) => _out.WriteLine("Session closed.");
        _sessions.FrameReceived += (_, _) => Interlocked.Increment(ref _framesReceived);
    }

    public int FramesReceived => _framesReceived;

    /// <summary>The services of one device; off Windows the stand-in screen replaces GDI capture.</summary>
    public static ServiceCollection CreateServices(ElvaRiaOptions options, Action<ILoggingBuilder> logging)
    {
        var services = new ServiceCollection();
        services.ConfigureElvaRia(options).AddLogging(logging).AddElvaRiaServices();
        if (!OperatingSystem.IsWindows())
            services.AddSingleton<IScreenCaptureService, StandInScreenCaptureService>();
        return services;
    }

    public async Task StartAsync(CancellationToken ct = default)
    {
        await _services.GetRequiredService<SettingsService>().LoadAsync(ct);
        await _devices.InitializeAsync(ct);
        // History records only once resolved.
        _services.GetRequiredService<SessionHistoryService>();
        await _presence.ConnectAsync(ct);
        PrintCredentials();
    }

    /// <summary>Runs one command line; false after quit.</summary>
    public async Task<bool> ExecuteAsync(string line)
    {
        var args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        try
        {
            switch (args)
            {
                case ["quit"]:
                    return false;
                case ["connect", var id, var password, ..] when args is [_, _, _] or [_, _, _, SessionTypes.ModeUnattended]:
                    await _sessions.RequestConnectionAsync(id, password, unattended: args.Length == 4);
                    break;
                case ["accept"] or ["accept", "remember"]:
                    await _sessions.AcceptPendingAsync(remember: args is [_, "remember"]);
                    break;
                case ["decline"]:
                    await _sessions.DeclinePendingAsync();
                    break;
                case ["end"]:
                    await _sessions.EndSessionAsync();
                    break;
                case ["mouse", var action, var x, var y, ..] when args.Length <= 5:
                    var wheel = action == "wheel";
                    await _sessions.SendMouseAsync(new MouseEventPayload
                    {
                        Action = action, X = int.Parse(x), Y = int.Parse(y),
                        Button = args.Length == 5 && !wheel ? args[4] : null,
                        Delta = args.Length == 5 && wheel ? int.Parse(args[4]) : 0
                    });
                    break;
                case ["key", var action, var keyCode, ..] when args.Length <= 4:
                    await _sessions.SendKeyboardAsync(new KeyboardEventPayload
                    {
                        Action = action, KeyCode = int.Parse(keyCode), Modifiers = args.Length == 4 ? int.Parse(args[3]) : 0
                    });
                    break;
                case ["unattended", "on", var password]:
                    await _services.GetRequiredService<UnattendedAccessService>().SetUnattendedAsync(true, password);
                    _out.WriteLine("Unattended access on.");
                    break;
                case ["unattended", "off"]:
                    await _services.GetRequiredService<UnattendedAccessService>().SetUnattendedAsync(false, null);
                    _out.WriteLine("Unattended access off.");
                    break;
                case ["refresh"]:
                    await _devices.RefreshCredentialsAsync();
                    PrintCredentials();
                    break;
                case ["history"]:
                    foreach (var e in _services.GetRequiredService<SessionHistoryService>().Entries)
                        _out.WriteLine($"{e.PeerPublicId}  {e.Role}  {e.StartedAtDisplay}  {e.DurationDisplay}  {e.ThumbnailPath}");
                    break;
                case ["status"]:
                    _out.WriteLine($"Presence: {_presence.WebSocketStatus} (last pong {_presence.LastPongAt:u})");
                    _out.WriteLine($"Session: {_sessions.State} {_sessions.Role} {_sessions.SessionId} peer {_sessions.PeerPublicId}, frames received {FramesReceived}");
                    break;
                default:
                    _out.WriteLine(Help);
                    break;
            }
        }
        catch (Exception ex)
        {
            _out.WriteLine($"Error: {ex.Message}");
        }

        return true;
    }

    private void OnIncomingSession(object? sender, SessionRequestPayload request)
    {
        // SessionService accepts a remembered device by itself; read before its accept rewrites the file.
        if (_services.GetRequiredService<IPermissionStore>().IsTrustedAsync(request.ResolvedFromPublicId).GetAwaiter().GetResult())
        {
            _out.WriteLine($"Session from remembered device {request.ResolvedFromPublicId}: accepting.");
            return;
        }

        // The server already checked the unattended password; nothing else accepts such a request.
        if (request.Mode == SessionTypes.ModeUnattended)
        {
            _out.WriteLine($"Unattended session from {request.ResolvedFromPublicId}: accepting.");
            _ = ExecuteAsync("accept");
            return;
        }

        _out.WriteLine($"Incoming session from {request.ResolvedFromPublicId}: type 'accept [remember]' or 'decline'.");
    }

    private void PrintCredentials() =>
        _out.WriteLine($"Your ID: {_devices.Current!.PublicId}  Password: {_devices.Current.TempPassword}");
}
