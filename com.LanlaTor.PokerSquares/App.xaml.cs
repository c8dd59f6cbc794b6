/*
 * Bootstraps the Xamarin.Forms app. The constructor stores display metrics in Globals and sizes
 * the cards. It then builds a green navigation shell with Login pushed onto it and requests push
 * permission on Android and iOS, while UWP gets a token built from the settings' unique id.
 * Lifecycle overrides keep the static isAppInFocus flag current, raise OnStartEvent, OnResumeEvent
 * and OnSleepEvent for view models, and report failures through SharedHelper. The OneSignal
 * handlers are attached only in OnStart; they turn payload data into a NotifyBody and broadcast it
 * over MessagingCenter.
 */
namespace com.LanlaTor.PokerSquares
{
    using global::LanlaTor.AppShared.Classes;
    using Microsoft.AppCenter;
    using Microsoft.AppCenter.Analytics;
    using Microsoft.AppCenter.Crashes;
    using OneSignalSDK.Xamarin.Core;
    using System;
    using System.Collections.Generic;
    using Xamarin.Essentials;
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;
    using static OneSignalSDK.Xamarin.Core.OneSignalSDKInternal;

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class App : Application
    {
        /// <summary>
        /// Set true in OnStart and OnResume and false in OnSleep; HandleNotificationReceived reads
        /// it to decide whether to vibrate or play a sound.
        /// </summary>
        public static bool isAppInFocus = false;
        /// <summary>
        /// Time of the last sound or vibration; starting at MinValue means the first in-focus
        /// notification always passes the five-second throttle.
        /// </summary>
        private static DateTime LastNotifySoundVib = DateTime.MinValue;
        public EventHandler OnStartEvent; // Used to send to ViewModels
        public EventHandler OnResumeEvent; // Used to send to ViewModels
        public EventHandler OnSleepEvent; // Used to send to ViewModels

        public App()
        {
            InitializeComponent();
            try
            {
                // These metrics must be stored before CalculateCardSize, which compares
                // ScreenHeight with ScreenWidth to pick the orientation and divides by one of
                // them.
                Globals.ScreenWidth = DeviceDisplay.MainDisplayInfo.Width;
                Globals.ScreenHeight = DeviceDisplay.MainDisplayInfo.Height;
                Globals.ScreenDensity = DeviceDisplay.MainDisplayInfo.Density;
                Globals.CalculateCardSize();
                Globals.App = this;

                MainPage = new NavigationPage() { BarBackgroundColor = Color.Green, BarTextColor = Color.White };

                if (Device.RuntimePlatform == Device.Android || Device.RuntimePlatform == Device.iOS)
                {
                    OneSignalSDK.Xamarin.OneSignal.Default
                        .Initialize("YOUR_ONESIGNAL_APP_ID");
                    // Permission is requested right after initialization; the resulting token is
                    // read later in OnStart.
                    OneSignalSDK.Xamarin.OneSignal.Default.PromptForPushNotificationsWithUserResponse();
                }
                else if ((Device.RuntimePlatform == Device.UWP) && (string.IsNullOrWhiteSpace(Globals.PushToken)))
                {
                    // Reading Globals.Settings here loads settings on first access; a token that
                    // is already set is kept.
                    Globals.PushToken = "Guid:" + Globals.Settings.UniqueId; // Ignore push message
                }

                // Not awaited, so the constructor returns while Login is still being pushed.
                this.MainPage.Navigation.PushAsync(new Login());
            }
            catch (Exception) { }
        }

        protected override void OnStart()
        {
            try
            {
                isAppInFocus = true;
                
                // AppCenter is started with analytics and crash reporting before the first
                // TrackEvent call below.
                AppCenter.Start("android=YOUR_ANDROID_APP_SECRET;" + 
                    "uwp=YOUR_UWP_APP_SECRET;ios=YOUR_IOS_APP_SECRET",
                    typeof(Analytics), typeof(Crashes));
                // Subscribers run synchronously; if one throws, the remaining steps are skipped
                // and the catch reports the exception.
                if (OnStartEvent != null) OnStartEvent(this, new EventArgs());

                // AppVersion carries the build in parentheses, e.g. "2.1 (45)".
                Shared.Classes.SharedHelper.TrackEvent("ClientInfo", new Dictionary<string, string>()
                {
                    {"OsVersion", DeviceInfo.VersionString},
                    {"AppVersion", AppInfo.VersionString + " (" + AppInfo.BuildString + ")"}
                });

                OneSignalSDK.Xamarin.OneSignal.Default.NotificationWillShow += HandleNotificationReceived;
                OneSignalSDK.Xamarin.OneSignal.Default.NotificationOpened += HandleNotificationOpened;

                // The token is read from PushSubscriptionState twice, once to store it in Globals
                // and once to send it through Helper.SendUserPushToken.
                Globals.PushToken = OneSignalSDK.Xamarin.OneSignal.Default.PushSubscriptionState.pushToken;
                Classes.Helper.SendUserPushToken(OneSignalSDK.Xamarin.OneSignal.Default.PushSubscriptionState.pushToken);
            }
            catch (Exception ex)
            {
                Shared.Classes.SharedHelper.TrackException(ex);
            }
        }

        protected override void OnSleep()
        {
            try
            {
                isAppInFocus = false;
                if (OnSleepEvent != null) OnSleepEvent(this, new EventArgs());
            }
            catch (Exception ex)
            {
                Shared.Classes.SharedHelper.TrackException(ex);
            }
        }

        protected override void OnResume()
        {
            try
            {
                isAppInFocus = true;
                if (OnResumeEvent != null) OnResumeEvent(this, new EventArgs());
                // Removes OneSignal notifications already shown while the app was in the
                // background.
                OneSignalSDK.Xamarin.OneSignal.Default.ClearOneSignalNotifications();
            }
            catch (Exception ex)
            {
                Shared.Classes.SharedHelper.TrackException(ex);
            }
        }

        /// <summary>
        /// OneSignal calls this before showing a notification; returning the notification lets it
        /// display, returning null suppresses it.
        /// </summary>
        private Notification HandleNotificationReceived(Notification notification)
        {
            string title = "";
            string body = "";
            // Created up front so the catch block can log Id, Message and Extra even when parsing
            // fails.
            NotifyBody notifyBody = new NotifyBody();
            try
            {
                title = notification.title; // Title
                body = notification.body; // Body
                notifyBody = OneSignalHelper.NotifyBodyFromData(notification.additionalData);

                if (isAppInFocus)
                {
                    // Sound and vibration happen at most once per five seconds, e.g. pushes at
                    // 10:00:00 and 10:00:03 give one alert, and one at 10:00:06 gives a second.
                    if (LastNotifySoundVib < DateTime.Now.AddSeconds(-5))
                    {
                        if (Globals.Settings.VibrateNotification) Vibrate();

                        if (Globals.Settings.SoundNotification)
                            DependencyService.Get<Shared.Classes.ICrossOsHelper>().PlayNotificationSound();

                        // Updated only when an alert was actually played, so suppressed pushes do
                        // not extend the quiet window.
                        LastNotifySoundVib = DateTime.Now;
                    }
                }
                // Broadcast for every payload, whatever the focus and before the show decision, so
                // pages still receive game updates whose notification is hidden.
                MessagingCenter.Send<string, NotifyBody>("PushReceived", "PushReceived", notifyBody);
                if (notifyBody.NotifyBodyType == NotifyBodyEnum.GameUpdate) return null; // Dont show notification for this messagebody
                return notification;
            }
            catch (Exception ex)
            {
                // If parsing threw, the Id, Message and Extra values logged are those of the
                // freshly constructed NotifyBody.
                Shared.Classes.SharedHelper.TrackException(ex, 
                                                      "Title: " + title,
                                                      "Body: " + body,
                                $"Id: {notifyBody.Id}",
                             "Message: " + notifyBody.Message,
                               "Extra: " + notifyBody.Extra);
            }
            // Reached only after an exception, so a notification whose data fails to parse is not
            // shown.
            return null;
        }

        /// <summary>
        /// Runs when the user taps a notification; only game updates have an effect, recording the
        /// game id in Globals.GameUpdatedGameId.
        /// </summary>
        private void HandleNotificationOpened(NotificationOpenedResult result)
        {
            string title = "";
            string body = "";
            NotifyBody notifyBody = new NotifyBody();
            try
            {
                title = result.notification.title; // Title
                body = result.notification.body; // Body
                notifyBody = OneSignalHelper.NotifyBodyFromData(result.notification.additionalData);

                if (notifyBody.NotifyBodyType == NotifyBodyEnum.GameUpdate)
                    Globals.GameUpdatedGameId = notifyBody.Id;                
            }
            catch (Exception ex)
            {
                Shared.Classes.SharedHelper.TrackException(ex,
                                                            "Title: " + title,
                                                             "Body: " + body,
                                         $"Id: {notifyBody.Id}",
                                      "Message: " + notifyBody.Message,
                                        "Extra: " + notifyBody.Extra);
            }
        }

        /// <summary>
        /// Marshals to the main thread and returns immediately; static, so it can be called without
        /// an App instance.
        /// </summary>
        public static void Vibrate()
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    // iOS uses the platform's default duration; every other platform vibrates for
                    // 200 milliseconds.
                    if (Device.RuntimePlatform == Device.iOS)
                        Vibration.Vibrate();
                    else
                        Vibration.Vibrate(200);
                }
                catch (FeatureNotSupportedException){ } // Feature not supported on device
                catch (Exception) {} // Other error has occurred.
            });
        }
    }
}
