/*
 * Media rotation settings: an interval in seconds, which is 6 when the field is missing, and a
 * list of items.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ElvaRia.Core.DTOs;

public sealed class MediaConfig
{
    [JsonPropertyName("interval_seconds")]
    public int IntervalSeconds { get; set; } = 6;

    [JsonPropertyName("items")]
    public List<MediaConfigItem> Items { get; set; } = new();
}
