/*
 * Wraps the server's REST endpoints in typed async calls. Each public method builds a URL from the
 * base URL obtained through the resolver and escapes its path segments. It then sends the request
 * through a shared GET or POST helper, or an inline PATCH, which attaches optional device headers,
 * sends over one HttpClient, checks the status and reads the JSON body. A failed status becomes
 * RateLimitException for 429 and HttpRequestException otherwise, using the server's error message
 * when the body parses as an API error wrapper. Public calls turn a null read result into
 * InvalidOperationException, so callers get either a value or an exception.
 */
using System.Text;
using System.Text.Json;
using ElvaRia.Core.DTOs;
using ElvaRia.Core.Helpers;

namespace ElvaRia.Networking.Api;

/// <summary>
/// Типизированный REST-клиент сервера ElvaRia. Ошибки HTTP и API → исключения; политика
/// повторов — на вызывающей стороне.
/// </summary>
public sealed class ElvaRiaApiClient
{
    private readonly IApiEndpointResolver _resolver;
    private readonly HttpClient _http;

    public ElvaRiaApiClient(IApiEndpointResolver resolver)
    {
        _resolver = resolver;
        // One client instance is kept for the object's lifetime; a request running past 30 seconds
        // is cancelled by HttpClient itself, independently of the caller's token.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    }

    public async Task<RegisterDeviceResponse> RegisterDeviceAsync(RegisterDeviceRequest request, CancellationToken ct = default)
    {
        var url = await EnsureBaseAsync(ct) + "/devices/anonymous/register";
        return await PostAsync<RegisterDeviceResponse>(url, request, null, null, ct)
               ?? throw new InvalidOperationException("Empty register response.");
    }

    public async Task<RegisterDeviceResponse> RefreshCredentialsAsync(string publicId, string deviceId, CancellationToken ct = default)
    {
        // The public id is escaped here so characters such as '/' cannot split the path, and it is
        // also sent as the X-Device-Public-ID header; no device token is sent for this call.
        var url = await EnsureBaseAsync(ct) + "/devices/" + Uri.EscapeDataString(publicId) + "/refresh-credentials";
        // Serialized as an object with a single property named after the variable, with naming
        // governed by JsonDefaults.Options.
        var body = new { deviceId };
        return await PostAsync<RegisterDeviceResponse>(url, body, null, publicId, ct)
               ?? throw new InvalidOperationException("Empty refresh-credentials response.");
    }

    public async Task<DeviceInfoResponse> GetDeviceAsync(string publicId, CancellationToken ct = default)
    {
        var url = await EnsureBaseAsync(ct) + "/devices/" + Uri.EscapeDataString(publicId);
        return await GetAsync<DeviceInfoResponse>(url, null, null, ct)
               ?? throw new InvalidOperationException("Device not found.");
    }

    public async Task<SessionResponse> RequestSessionAsync(RequestSessionRequest request, CancellationToken ct = default)
    {
        var url = await EnsureBaseAsync(ct) + "/sessions/request";
        return await PostAsync<SessionResponse>(url, request, null, null, ct)
               ?? throw new InvalidOperationException("Empty session response.");
    }

    public async Task<SessionResponse> AcceptSessionAsync(string sessionId, string wsToken, string publicId, CancellationToken ct = default)
    {
        var url = await EnsureBaseAsync(ct) + "/sessions/" + Uri.EscapeDataString(sessionId) + "/accept";
        // Session actions post an empty JSON object and authenticate with both device headers.
        return await PostAsync<SessionResponse>(url, new { }, wsToken, publicId, ct)
               ?? throw new InvalidOperationException("Empty accept response.");
    }

    public async Task<SessionResponse> DeclineSessionAsync(string sessionId, string wsToken, string publicId, CancellationToken ct = default)
    {
        var url = await EnsureBaseAsync(ct) + "/sessions/" + Uri.EscapeDataString(sessionId) + "/decline";
        return await PostAsync<SessionResponse>(url, new { }, wsToken, publicId, ct)
               ?? throw new InvalidOperationException("Empty decline response.");
    }

    public async Task<SessionResponse> EndSessionAsync(string sessionId, string wsToken, string publicId, CancellationToken ct = default)
    {
        var url = await EnsureBaseAsync(ct) + "/sessions/" + Uri.EscapeDataString(sessionId) + "/end";
        return await PostAsync<SessionResponse>(url, new { }, wsToken, publicId, ct)
               ?? throw new InvalidOperationException("Empty end response.");
    }

    /// <summary>
    /// Token and id are optional here; when null or empty, the request is sent without those
    /// headers.
    /// </summary>
    public async Task<SessionResponse> GetSessionAsync(string sessionId, string? wsToken = null, string? publicId = null, CancellationToken ct = default)
    {
        var url = await EnsureBaseAsync(ct) + "/sessions/" + Uri.EscapeDataString(sessionId);
        return await GetAsync<SessionResponse>(url, wsToken, publicId, ct)
               ?? throw new InvalidOperationException("Empty session response.");
    }

    public async Task SetUnattendedAsync(string publicId, UnattendedRequest request, string wsToken, CancellationToken ct = default)
    {
        var url = await EnsureBaseAsync(ct) + "/devices/" + Uri.EscapeDataString(publicId) + "/unattended";
        // This call returns no value, so the response is only checked for a success status and its
        // body is never parsed.
        using var req = new HttpRequestMessage(HttpMethod.Patch, url);
        AddDeviceAuth(req, wsToken, publicId);
        req.Content = new StringContent(JsonSerializer.Serialize(request, JsonDefaults.Options), Encoding.UTF8, "application/json");
        using var res = await _http.SendAsync(req, ct);
        await EnsureSuccessAsync(res, ct);
    }

    /// <summary>
    /// The resolver's cached base URL is used when it is non-empty; a null or empty value triggers
    /// ResolveAsync, whose result is returned directly. Every public call goes through this step
    /// first.
    /// </summary>
    private async Task<string> EnsureBaseAsync(CancellationToken ct) =>
        string.IsNullOrEmpty(_resolver.ActiveBaseUrl) ? await _resolver.ResolveAsync(ct) : _resolver.ActiveBaseUrl;

    private async Task<T?> GetAsync<T>(string url, string? wsToken, string? publicId, CancellationToken ct) where T : class
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        AddDeviceAuth(req, wsToken, publicId);
        using var res = await _http.SendAsync(req, ct);
        await EnsureSuccessAsync(res, ct);
        var json = await res.Content.ReadAsStringAsync(ct);
        // Parsing is delegated to JsonApiReader; the public callers turn a null result into an
        // exception.
        return JsonApiReader.Read<T>(json);
    }

    private async Task<T?> PostAsync<T>(string url, object body, string? wsToken, string? publicId, CancellationToken ct)
        where T : class
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        AddDeviceAuth(req, wsToken, publicId);
        req.Content = new StringContent(JsonSerializer.Serialize(body, JsonDefaults.Options), Encoding.UTF8, "application/json");
        using var res = await _http.SendAsync(req, ct);
        await EnsureSuccessAsync(res, ct);
        var json = await res.Content.ReadAsStringAsync(ct);
        return JsonApiReader.Read<T>(json);
    }

    /// <summary>
    /// Each header is added only for a non-empty value, so passing null or "" for either argument
    /// omits that header.
    /// </summary>
    private static void AddDeviceAuth(HttpRequestMessage req, string? wsToken, string? publicId)
    {
        if (!string.IsNullOrEmpty(wsToken))
            req.Headers.Add("X-Device-Token", wsToken);
        if (!string.IsNullOrEmpty(publicId))
            req.Headers.Add("X-Device-Public-ID", publicId);
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage res, CancellationToken ct)
    {
        // The error body is read only for failed statuses; on success the content is left for the
        // caller to read.
        if (res.IsSuccessStatusCode) return;
        var body = await res.Content.ReadAsStringAsync(ct);
        var statusInt = (int)res.StatusCode;

        try
        {
            // Tries to pull Error.Message from the API wrapper; when present it becomes the
            // exception message. For example, a 429 whose body carries the message "slow down"
            // yields RateLimitException("slow down", delay).
            var err = JsonSerializer.Deserialize<ApiResponse<object>>(body, JsonDefaults.Options)?.Error?.Message;
            if (!string.IsNullOrEmpty(err))
            {
                if (statusInt == 429)
                    throw new RateLimitException(err, GetRetryAfter(res));
                throw new HttpRequestException(err, null, res.StatusCode);
            }
        }
        catch (RateLimitException) { throw; }
        catch (HttpRequestException) { throw; }
        catch { /* ignore parse error */ }

        // Without a usable message, a 429 still maps to RateLimitException and any other status
        // maps to HttpRequestException carrying the raw body, e.g. "HTTP 500: " followed by the
        // body text.
        if (statusInt == 429)
            throw new RateLimitException("Too many requests", GetRetryAfter(res));

        throw new HttpRequestException($"HTTP {statusInt}: {body}", null, res.StatusCode);
    }

    /// <summary>
    /// Delta is set only when Retry-After is given in seconds; a missing header or a date value
    /// falls back to 60 seconds.
    /// </summary>
    private static TimeSpan GetRetryAfter(HttpResponseMessage res) =>
        res.Headers.RetryAfter?.Delta ?? TimeSpan.FromSeconds(60);
}

/// <summary>
/// Carries the server-suggested wait so callers can schedule their own retry.
/// </summary>
public sealed class RateLimitException : Exception
{
    public TimeSpan RetryAfter { get; }
    public RateLimitException(string message, TimeSpan retryAfter) : base(message)
    {
        RetryAfter = retryAfter;
    }
}

public sealed class ApiException : Exception
{
    public string? Code { get; }
    /// <summary>
    /// The constructor is private, so instances come only from From, which tolerates a null wrapper
    /// or error and falls back to the message "API error" with a null code.
    /// </summary>
    private ApiException(string message, string? code) : base(message) => Code = code;

    public static ApiException From<T>(ApiResponse<T>? wrapper) =>
        new(wrapper?.Error?.Message ?? "API error", wrapper?.Error?.Code);
}
