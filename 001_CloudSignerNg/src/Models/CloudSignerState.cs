/*
 * Lists the application states; Unknown is the first member and so the enum's default value.
 */
namespace CloudSignerNg.Models;

public enum CloudSignerState
{
    Unknown,
    Starting,

    Normal,
    Disconnected,
    ProviderDisconnected,

    AttentionRequired,

    ConfirmationRequired
}
