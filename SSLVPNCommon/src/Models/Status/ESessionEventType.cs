/*
 * Session event kinds; LogOut and SessionLock are aliases sharing the values of Logout and
 * ScreenLocked.
 */
namespace SSLVPNCommon.Models.Status
{
    public enum ESessionEventType
    {
        Unknown,
        Login,
        Logout,
        ScreenLocked,
        ScreenUnLocked,
        LogOut = Logout,
        SessionLock = ScreenLocked,
    }
}
