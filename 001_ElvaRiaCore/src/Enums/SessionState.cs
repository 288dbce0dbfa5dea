/*
 * Names six session states; Idle, the first member, is the default value.
 */
namespace ElvaRia.Core.Enums;

public enum SessionState
{
    Idle,
    Pending,
    Active,
    Ended,
    Declined,
    Expired
}
