namespace ElvaRia.Core.Enums;

/// <summary>
/// Bir peer'ın oturumda üstlendiği rol.
/// </summary>
public enum SessionRole
{
    /// <summary>
    /// First member, so it is the default value (0) of an unset role.
    /// </summary>
    None,
    Controller,
    Target
}
