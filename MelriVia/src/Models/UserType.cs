/*
 * User kinds numbered from 1 (FirstTimeUser 1 through SBC 4), so 0 matches no member.
 */
namespace MelriVia.Models
{
    public enum UserType
    {
        FirstTimeUser = 1,
        VPNSBC = 2,
        VPN,
        SBC
    }
}
