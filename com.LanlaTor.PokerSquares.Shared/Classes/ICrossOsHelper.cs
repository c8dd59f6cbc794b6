/*
 * Declares two parameterless void operations: play a notification sound and close the application.
 */
using LanlaTor.AppShared;

namespace com.LanlaTor.PokerSquares.Shared.Classes
{
    public interface ICrossOsHelper
    {
        void PlayNotificationSound();
        void CloseApplication();
    }
}
