/*
 * Client approval states; Suspended is the only negative value.
 */
namespace Neon.Core.Server
{
    public enum ClientApprovalState
    {
        Suspended = -1,
        Pending = 0,
        Approved = 1,
        Denied = 2
    }
}
