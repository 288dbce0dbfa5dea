/*
 * Body that turns unattended access on or off, with an optional password.
 */
namespace ElvaRia.Core.DTOs;

public sealed class UnattendedRequest
{
    public bool Enabled { get; set; }
    public string? Password { get; set; }
}
