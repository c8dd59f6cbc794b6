/*
 * Names the kinds of notification body; NotSet, valued zero, is the default.
 */
namespace LanlaTor.AppShared.Classes
{
    public enum NotifyBodyEnum
    {
        NotSet,
        GameUpdate,
        GameInvitation,
        SystemMaintenance,
        Info,
        Test,
        PrivateMessage,
        UpdateLocation,
        UserLocationChanged,
    }
}
