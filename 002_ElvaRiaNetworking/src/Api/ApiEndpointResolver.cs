using System.Net.Http.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ElvaRia.Core.DTOs;
using ElvaRia.Core.Helpers;
using ElvaRia.Core.Models;

namespace ElvaRia.Networking.Api;

/// <summary>
/// Resolve o backend mais adequado para o operador e o device.
/// </summary>
public sealed class ApiEndpointResolver : IApiEndpointResolver
{
    private readonly ElvaRiaOptions _options;
    private readonly ILogger<ApiEndpointResolver> _log;
    private readonly HttpClient _http;

    public ApiEndpointResolver(
        IOptions<ElvaRiaOptions> options,
        ILogger<ApiEndpointResolver> log)
    {
        _options = options.Value;
        _log = log;
        // Each health check is limited to 15 seconds; the timeout message below states this value.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
    }

    public string? ActiveBaseUrl { get; private set; }

    public Uri? ActiveBaseUri { get; private set; }

    public async Task<string> ResolveAsync(CancellationToken ct = default)
    {
        var errors = new List<string>();

        // URLs are tried in configured order; the first healthy one wins and the rest are not
        // checked.
        foreach (var baseUrl in _options.ApiBaseUrls)
        {
            var (ok, detail) = await TryHealthAsync(baseUrl, ct);
            if (ok)
            {
                // The trailing slash is removed so that paths with a leading slash can be
                // appended.
                ActiveBaseUrl = baseUrl.TrimEnd('/');
                ActiveBaseUri = new Uri(ActiveBaseUrl);
                _log.LogInformation("API endpoint resolved: {Url}", ActiveBaseUrl);
                return ActiveBaseUrl;
            }

            errors.Add($"{baseUrl}: {detail}");
            _log.LogWarning("Health check failed for {Url}: {Detail}", baseUrl, detail);
        }

        var summary = string.Join("; ", errors);
        // Also reached when ApiBaseUrls is empty, with an empty details summary.
        throw new InvalidOperationException(
            "Nenhum endpoint da API está disponível. " +
            "Verifique sua conexão com a internet e as URLs em appsettings.json. " +
            $"Detalhes: {summary}");
    }

    public string BuildDeviceWebSocketUrl(DeviceIdentity identity)
    {
        // Legacy mode puts the public and device ids in the query instead of a token, so it needs
        // no ws_token.
        if (identity.UseLegacyDeviceWebSocket)
        {
            _log.LogDebug("Building legacy device WebSocket URL for public_id {PublicId}", identity.PublicId);
            return BuildQueryWebSocketUrl(
                "/ws/device",
                $"public_id={Uri.EscapeDataString(identity.PublicId)}&device_id={Uri.EscapeDataString(identity.DeviceId)}");
        }

        if (string.IsNullOrWhiteSpace(identity.WsToken))
        {
            throw new InvalidOperationException(
                "ws_token ausente. Use Atualizar credenciais ou apague %AppData%\\ElvaRia\\device.dat e reinicie.");
        }

        return BuildWebSocketUrl("/ws/device", identity.WsToken);
    }

    public string BuildSessionWebSocketUrl(string sessionId, DeviceIdentity identity)
    {
        // The session id is placed in the path as given.
        var path = $"/ws/session/{sessionId}";
        return BuildSessionWebSocketUrlFromPath(path, identity);
    }

    public string BuildSessionWebSocketUrlFromPath(string sessionWsPath, DeviceIdentity identity)
    {
        // Example: " ws/session/7 " becomes "/ws/session/7".
        var path = sessionWsPath.Trim();
        if (!path.StartsWith('/'))
        {
            path = "/" + path;
        }

        if (identity.UseLegacyDeviceWebSocket)
        {
            return BuildQueryWebSocketUrl(
                path,
                $"public_id={Uri.EscapeDataString(identity.PublicId)}&device_id={Uri.EscapeDataString(identity.DeviceId)}");
        }

        if (!string.IsNullOrWhiteSpace(identity.WsToken))
        {
            return BuildWebSocketUrl(path, identity.WsToken);
        }

        throw new InvalidOperationException("Credenciais ausentes para WebSocket de sessão.");
    }

    public string BuildWebSocketUrl(string path, string wsToken)
    {
        if (string.IsNullOrWhiteSpace(wsToken))
        {
            throw new ArgumentException("ws_token is required", nameof(wsToken));
        }

        return BuildQueryWebSocketUrl(
            NormalizePath(path),
            $"ws_token={Uri.EscapeDataString(wsToken)}");
    }

    /// <summary>
    /// ResolveAsync must have succeeded first; otherwise this throws.
    /// </summary>
    private string BuildQueryWebSocketUrl(string path, string query)
    {
        if (ActiveBaseUri is null)
        {
            throw new InvalidOperationException("API endpoint not resolved.");
        }

        var scheme = ActiveBaseUri.Scheme == "https" ? "wss" : "ws";
        var builder = new UriBuilder
        {
            Scheme = scheme,
            Host = ActiveBaseUri.Host,
            Port = ActiveBaseUri.IsDefaultPort ? -1 : ActiveBaseUri.Port,
            Path = NormalizePath(path),
            Query = query
        };

        return builder.Uri.ToString();
    }

    private static string NormalizePath(string path)
    {
        path = path.Trim();
        return path.StartsWith('/') ? path : "/" + path;
    }

    private async Task<(bool ok, string detail)> TryHealthAsync(string baseUrl, CancellationToken ct)
    {
        var healthUrl = baseUrl.TrimEnd('/') + "/health";
        try
        {
            using var response = await _http.GetAsync(healthUrl, ct);
            var statusCode = (int)response.StatusCode;

            if (!response.IsSuccessStatusCode)
            {
                var errorBody = await response.Content.ReadAsStringAsync(ct);
                return (false, $"HTTP {statusCode} — {Truncate(errorBody, 120)}");
            }

            var body = await response.Content.ReadFromJsonAsync<HealthResponse>(JsonDefaults.Options, ct);
            if (body is null)
            {
                return (false, "Resposta /health vazia ou JSON inválido");
            }

            if (body.IsHealthy())
            {
                return (true, "ok");
            }

            // The body is read again only to put it in the message.
            var raw = await response.Content.ReadAsStringAsync(ct);
            return (false, $"HTTP {statusCode} mas serviço não saudável: {raw}");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (TaskCanceledException)
        {
            // Covers the client timeout; the caller's own cancellation is passed on above.
            return (false, "timeout (15s)");
        }
        catch (HttpRequestException ex)
        {
            return (false, $"rede/SSL: {ex.Message}");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    private static string Truncate(string? s, int max)
    {
        if (string.IsNullOrEmpty(s)) return "";
        // Example: with max 120, a 200-character body becomes its first 120 characters plus "...".
        return s.Length <= max ? s : s[..max] + "...";
    }
}

/// <summary>
/// Accepts either a {success, data} / {error} wrapper or a bare object.
/// </summary>
internal static class JsonApiReader
{
    public static T? Read<T>(string body) where T : class
    {
        // A blank body yields null instead of a parse error.
        if (string.IsNullOrWhiteSpace(body))
        {
            return default;
        }

        using var doc = System.Text.Json.JsonDocument.Parse(body);
        var root = doc.RootElement;

        if (root.TryGetProperty("success", out var successEl))
        {
            if (successEl.ValueKind == System.Text.Json.JsonValueKind.True
                && root.TryGetProperty("data", out var dataEl))
            {
                return System.Text.Json.JsonSerializer.Deserialize<T>(dataEl.GetRawText(), JsonDefaults.Options);
            }

            // success false is turned into an ApiException. success true without data falls
            // through to the checks below.
            if (successEl.ValueKind == System.Text.Json.JsonValueKind.False)
            {
                var fail = System.Text.Json.JsonSerializer.Deserialize<ApiResponse<T>>(body, JsonDefaults.Options);
                throw ApiException.From(fail!);
            }
        }

        // An error property is also turned into an ApiException.
        if (root.TryGetProperty("error", out _))
        {
            var fail = System.Text.Json.JsonSerializer.Deserialize<ApiResponse<T>>(body, JsonDefaults.Options);
            throw ApiException.From(fail!);
        }

        // With no wrapper, the whole document is deserialized as T.
        return System.Text.Json.JsonSerializer.Deserialize<T>(root.GetRawText(), JsonDefaults.Options);
    }
}
