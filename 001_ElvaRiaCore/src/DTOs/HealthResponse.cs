/*
 * Health-check reply that accepts several response shapes, all bound to explicit snake_case names;
 * IsHealthy reports true if any one shape signals health.
 */
using System.Text.Json.Serialization;

namespace ElvaRia.Core.DTOs;

public sealed class HealthResponse
{
    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("database")]
    public string? Database { get; set; }

    [JsonPropertyName("redis")]
    public string? Redis { get; set; }

    [JsonPropertyName("devices_online")]
    public int? DevicesOnline { get; set; }

    [JsonPropertyName("success")]
    public bool? Success { get; set; }

    [JsonPropertyName("data")]
    public HealthInner? Data { get; set; }

    /// <summary>
    /// Checks run in order: status "ok", success true, nested Postgres and Redis both true, or
    /// database and redis both "ok", with case ignored. For example
    /// {"database":"ok","redis":"down"} fails all four checks and returns false.
    /// </summary>
    public bool IsHealthy()
    {
        if (string.Equals(Status, "ok", StringComparison.OrdinalIgnoreCase))
            return true;
        if (Success == true)
            return true;
        if (Data is { Postgres: true, Redis: true })
            return true;
        if (string.Equals(Database, "ok", StringComparison.OrdinalIgnoreCase)
            && string.Equals(Redis, "ok", StringComparison.OrdinalIgnoreCase))
            return true;
        return false;
    }
}
