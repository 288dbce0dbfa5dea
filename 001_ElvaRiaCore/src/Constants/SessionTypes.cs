/*
 * Wire strings for the session kinds and the unattended mode.
 */
namespace ElvaRia.Core.Constants;

public static class SessionTypes
{
    public const string RemoteDesktop = "remote_desktop";
    public const string FileTransfer = "file_transfer";
    public const string ModeUnattended = "unattended";
}
