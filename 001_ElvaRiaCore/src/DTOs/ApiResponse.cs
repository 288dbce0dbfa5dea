namespace ElvaRia.Core.DTOs;

/// <summary>
/// The {success, data, error} wrapper the API puts around its answers.
/// </summary>
public sealed class ApiResponse<T>
{
    public bool Success { get; set; }
    public T? Data { get; set; }
    public ApiError? Error { get; set; }
}
