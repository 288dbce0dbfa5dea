// Stand-in for the relay server that the ElvaRia client talks to. It is not the real server: one
// process, in-memory state, written from what the client sends and reads, so the client's REST
// calls and its two WebSockets (/ws/device, /ws/session/{id}) can run on this machine.
using ElvaRia.Core.Constants;
using ElvaRia.Core.DTOs;
using ElvaRia.Core.Enums;
using ElvaRia.Core.Helpers;
using ElvaRia.RelayServer;

await RelayApp.Create(args).RunAsync();

namespace ElvaRia.RelayServer
{
    public static class RelayApp
    {
        public static WebApplication Create(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Services.AddSingleton<RelayState>();
            var app = builder.Build();
            app.UseWebSockets();
            var state = app.Services.GetRequiredService<RelayState>();

            app.MapGet("/health", () => Json(new { Status = "ok", DevicesOnline = state.OnlineCount }));

            app.MapPost("/devices/anonymous/register", async (HttpRequest req) =>
            {
                var body = await req.ReadFromJsonAsync<RegisterDeviceRequest>(JsonDefaults.Options);
                return Ok(Credentials(state.Register(body?.DeviceName ?? "")));
            });

            app.MapPost("/devices/{publicId}/refresh-credentials", async (string publicId, HttpRequest req) =>
            {
                var body = await req.ReadFromJsonAsync<System.Text.Json.JsonElement>(JsonDefaults.Options);
                var deviceId = body.TryGetProperty("device_id", out var id) ? id.GetString() : null;
                var device = state.Find(publicId);
                if (device is null || device.Id != deviceId || req.Headers[ProtocolConstants.DevicePublicIdHeader] != publicId)
                    return Fail(403, "invalid_device", "Device id does not match.");
                state.RenewCredentials(device);
                return Ok(Credentials(device));
            });

            app.MapGet("/devices/{publicId}", (string publicId) =>
                state.Find(publicId) is { } d
                    ? Ok(new { d.PublicId, d.DeviceName, Online = d.Socket is not null })
                    : Fail(404, "device_not_found", "Device not found."));

            app.MapMethods("/devices/{publicId}/unattended", new[] { "PATCH" }, async (string publicId, HttpRequest req) =>
            {
                var device = state.Authenticate(req);
                if (device is null || device.PublicId != publicId)
                    return Fail(401, "unauthorized", "Invalid device credentials.");
                var body = await req.ReadFromJsonAsync<UnattendedRequest>(JsonDefaults.Options);
                device.UnattendedEnabled = body?.Enabled ?? false;
                device.UnattendedPassword = body?.Password;
                return Ok(new { device.UnattendedEnabled });
            });

            app.MapPost("/sessions/request", async (HttpContext ctx) =>
            {
                var body = await ctx.Request.ReadFromJsonAsync<RequestSessionRequest>(JsonDefaults.Options);
                var controller = state.Find(body?.ControllerPublicId);
                var target = state.Find(body?.TargetPublicId);
                if (body is null || controller is null || target is null)
                    return Fail(404, "device_not_found", "Device not found.");

                var check = state.CheckPassword(target, body.Password, body.Mode);
                if (check.RetryAfter is { } wait)
                {
                    ctx.Response.Headers.RetryAfter = ((int)Math.Ceiling(wait.TotalSeconds)).ToString();
                    return Fail(429, "too_many_attempts", "Too many wrong passwords; try again later.");
                }
                if (check.Error is not null)
                    return Fail(check.Status, "invalid_password", check.Error);

                var session = state.OpenSession(controller, target, body.SessionType ?? SessionTypes.RemoteDesktop, body.Mode);
                await state.NotifyAsync(target, Envelope.Create(MessageType.SessionRequest, null, null, session.Id, new SessionRequestPayload
                {
                    SessionId = session.Id,
                    FromPublicId = controller.PublicId,
                    ToPublicId = target.PublicId,
                    Mode = body.Mode ?? ""
                }));
                await state.NotifyAsync(controller, Envelope.Create(MessageType.SessionPending, null, null, session.Id, new SessionPendingPayload
                {
                    SessionId = session.Id,
                    ControllerPublicId = controller.PublicId,
                    SessionType = session.SessionType,
                    Status = session.Status
                }));
                return Ok(SessionData(session));
            });

            app.MapPost("/sessions/{id}/{action:regex(^(accept|decline|end)$)}", async (string id, string action, HttpRequest req) =>
            {
                var session = state.FindSession(id);
                if (session is null) return Fail(404, "session_not_found", "Session not found.");
                var device = state.Authenticate(req);
                if (device is null || !session.HasParty(device.PublicId))
                    return Fail(403, "forbidden", "Not a party of this session.");

                var controller = state.Find(session.ControllerPublicId);
                switch (action)
                {
                    case "accept":
                        session.Status = "active";
                        await state.NotifyAsync(controller, Envelope.Create(MessageType.SessionAccept, null, null, session.Id, new SessionAcceptPayload
                        {
                            SessionId = session.Id,
                            SessionWsPath = session.WsPath,
                            SessionType = session.SessionType,
                            Status = session.Status
                        }));
                        break;
                    case "decline":
                        session.Status = "declined";
                        await state.NotifyAsync(controller, Envelope.Create(MessageType.SessionDecline, null, null, session.Id));
                        break;
                    default:
                        session.Status = "ended";
                        var other = device.PublicId == session.ControllerPublicId ? session.TargetPublicId : session.ControllerPublicId;
                        await state.NotifyAsync(state.Find(other), Envelope.Create(MessageType.SessionEnd, null, null, session.Id));
                        break;
                }
                return Ok(SessionData(session));
            });

            app.MapGet("/sessions/{id}", (string id) =>
                state.FindSession(id) is { } s ? Ok(SessionData(s)) : Fail(404, "session_not_found", "Session not found."));

            app.Map("/ws/device", async (HttpContext ctx) =>
            {
                var device = state.FromQuery(ctx.Request.Query);
                if (device is null || !ctx.WebSockets.IsWebSocketRequest)
                {
                    ctx.Response.StatusCode = 401;
                    return;
                }
                var peer = new Peer(await ctx.WebSockets.AcceptWebSocketAsync());
                device.Socket = peer;
                await state.PumpAsync(peer, null);
                if (device.Socket == peer) device.Socket = null;
            });

            app.Map("/ws/session/{id}", async (string id, HttpContext ctx) =>
            {
                var device = state.FromQuery(ctx.Request.Query);
                var session = state.FindSession(id);
                if (device is null || session is null || !session.HasParty(device.PublicId) || !ctx.WebSockets.IsWebSocketRequest)
                {
                    ctx.Response.StatusCode = 403;
                    return;
                }
                var isController = device.PublicId == session.ControllerPublicId;
                var peer = new Peer(await ctx.WebSockets.AcceptWebSocketAsync());
                session.SetPeer(isController, peer);
                await state.PumpAsync(peer, () => session.GetPeer(!isController));
                session.ClearPeer(isController, peer);
            });

            return app;
        }

        private static object Credentials(RelayDevice d) => new { d.Id, d.PublicId, d.TempPassword, d.WsToken };

        private static object SessionData(RelaySession s) => new
        {
            s.Id, s.Status, s.SessionType, s.Mode, s.ControllerPublicId, s.TargetPublicId, SessionWsPath = s.WsPath
        };

        private static IResult Json(object body, int status = 200) =>
            Results.Json(body, JsonDefaults.Options, statusCode: status);

        private static IResult Ok(object data) => Json(new { Success = true, Data = data });

        private static IResult Fail(int status, string code, string message) =>
            Json(new { Success = false, Error = new ApiError { Code = code, Message = message } }, status);
    }
}
