/*
 * Error body with an optional code and message, each null when absent.
 */
namespace ElvaRia.Core.DTOs;

public sealed class ApiError
{
    public string? Code { get; set; }
    public string? Message { get; set; }
}
