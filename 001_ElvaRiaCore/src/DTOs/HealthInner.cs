/*
 * Nested health data: a flag per backing service plus an environment name.
 */
using System.Text.Json.Serialization;

namespace ElvaRia.Core.DTOs;

public sealed class HealthInner
{
    public bool Postgres { get; set; }
    public bool Redis { get; set; }
    public string? Env { get; set; }
}
