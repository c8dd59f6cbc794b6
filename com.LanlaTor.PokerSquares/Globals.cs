/*
 * Holds app-wide static state: service endpoints and credentials, per-platform ad unit ids, the
 * lazily loaded Settings, screen metrics and card sizes, the push token, the current user and
 * notification bookkeeping. The App constructor fills in the screen metrics and then calls
 * CalculateCardSize, so card sizes reflect the device only after that call; before it, the screen
 * fields hold -1. Ad ids are chosen by Device.RuntimePlatform, and ShowInterstitialAds sends
 * requests through MessagingCenter, leaving the actual ad work to subscribers.
 */
namespace com.LanlaTor.PokerSquares
{
    using Classes;
    using global::LanlaTor.AppShared.Classes;
    using global::LanlaTor.AppShared.Dto;
    using PokerSquares.Shared.Classes;
    using PokerSquares.Shared.DTO;
    using System;
    using Xamarin.Forms;

    // Check settings of ad banner ids and interstitial ad ids
    public class Globals
    {
        #region Constants

        internal static string BaseAddress = "http://webapi.cardgames.example/PokerSquares/";
        internal static string ImgBaseAddress = "http://webapi.cardgames.example/";
        
        public static string GoogleApiId = "YOUR_GOOGLE_API_ID";
        // Banner Android 
        public static string AdMobBannerIdAndroid = "YOUR_ADMOB_BANNER_ID_ANDROID";
        // Interstitial Android
        public static string AdMobInterstitialIdAndroid = "YOUR_ADMOB_INTERSTITIAL_ID_ANDROID";

        // Banner IOS
        public static string AdMobBannerIdIos = "YOUR_ADMOB_BANNER_ID_IOS";
        // Interstitial IOS
        public static string AdMobInterstitialIdIos = "YOUR_ADMOB_INTERSTITIAL_ID_IOS";

        // Banner UWP
        public static string AdMobBannerIdUwp = "YOUR_ADMOB_BANNER_ID_UWP";

        // Interstitial UWP - not supported

        public static string AdMobBannerId // Cannot be const
        {
            get
            {
                if (Device.RuntimePlatform == Device.Android) return AdMobBannerIdAndroid;
                if (Device.RuntimePlatform == Device.UWP) return AdMobBannerIdUwp;
                if (Device.RuntimePlatform == Device.iOS) return AdMobBannerIdIos;
                // Any platform other than Android, UWP or iOS falls back to the Android banner id.
                return AdMobBannerIdAndroid;
            }
        }

        internal static DtoWebApiAuth Auth = new DtoWebApiAuth("APP_POKERSQUARES",
                                                               "YOUR_CLIENT_SECRET");
        internal static string WebApiPassword = "YOUR_WEBAPI_PASSWORD";
        internal static byte[] Salt = new byte[] { 0x00, 0x00, 0x00, 0x00,
                                                   0x00, 0x00, 0x00, 0x00,
                                                   0x00, 0x00, 0x00, 0x00,
                                                   0x00, 0x00, 0x00, 0x00,
                                                   0x00, 0x00, 0x00, 0x00,
                                                   0x00, 0x00, 0x00, 0x00,
                                                   0x00, 0x00, 0x00, 0x00,
                                                   0x00, 0x00, 0x00, 0x00 };

        #endregion Constants
        internal static DroMyGames MyGames = null;
        public static Rules DefaultRule = Rules.American;
        public static int UserId = -1;
        private static Settings m_Settings = null;
        public static Settings Settings
        {
            get
            {
                // Loaded on first read and then cached; assigning null makes the next read call
                // Settings.Load again.
                if (m_Settings == null) m_Settings = Settings.Load();
                return m_Settings;
            }
            set
            {
                m_Settings = value;
            }
        }

        internal static double ScreenWidth = -1;
        internal static double ScreenHeight = -1;
        internal static double ScreenDensity = -1;
        public static double DivImgScreenDensity
        {
            get
            {
                // AIO Issue #7 UWP for Device.Idiom Phone needs to use screen density, opposed to 1, to set image size correctly
                if ((Device.RuntimePlatform == Device.UWP) && (Device.Idiom == TargetIdiom.Phone))
                {
                    // Still -1 if read before the App constructor stores the display density; on
                    // all other platform and idiom combinations the result is 1.
                    return ScreenDensity;
                }
                return 1;
            }

        }
        /// <summary>
        /// Defaults used until CalculateCardSize overwrites both values.
        /// </summary>
        internal static int CardSize = 180;
        internal static int CardActualSize = 170;
        internal static bool IsOrientationPortrait = true; // As is the preferred orientation for this app
        public static App App = null; // Flag is running within Android & IOS platform
        /// <summary>
        /// Empty until App sets it: on UWP it is built from Settings.UniqueId, and OnStart replaces
        /// it with the OneSignal push token.
        /// </summary>
        public static string PushToken = string.Empty; // Unique guid to determine app device

        public static DebugLog Log = new DebugLog();

        internal static DeoUserInfo UserInfo = null;

        internal static ImageHelper ImageHelper = null;

        public static NamedSize FontSizeGameInfo = NamedSize.Small;
        /// <summary>
        /// Set when the user opens a game-update notification; null means no such update is
        /// pending.
        /// </summary>
        public static int? GameUpdatedGameId = null;
        public static int DelayInterstitialAd = 1; // After view changed, monitor and trigger ad if > Env.Now
        /// <summary>
        /// Evaluated once, when Globals is first initialized, so the 20-second window counts from
        /// first use of the class, not from each view.
        /// </summary>
        public static DateTime DelayInterstitialAdUntil = DateTime.Now.AddSeconds(20); // Dont show until x minutes since launch
        public static double CardSizeMultiplier = 1;

        #region Dont save lastTimerTriggeredNotify between views
        // Cannot save in Settings as you open a view, click a button which refreshes webapi from Zero and the settings time for LastTimerTriggeredNotify is restateed back to Zero
        // But you move off the view and the timer is back to being zero as Settings is not saved
        /// <summary>
        /// LastTimerTriggeredNotify
        /// </summary>
        public static DateTime LastTimerTriggeredNotify = DateTime.MinValue;
        #endregion EndRegion

        /// <summary>
        /// Sends the load request and then the show request to any subscribers of those messages;
        /// it always returns true, whether or not an ad appears.
        /// </summary>
        public static bool ShowInterstitialAds()
        {
            MessagingCenter.Send<string>("LoadInterstitialAds", "LoadInterstitialAds");
            MessagingCenter.Send<string>("ShowInterstitialAds", "ShowInterstitialAds");
            return true;
        }

        public static void CalculateCardSize() // Called by App.cs on startup
        {
            // Example: a portrait Android screen 1080 wide with a multiplier of 1 gives CardSize =
            // (int)(1080 / 6.5) = 166; on iOS the 1.2 adjustment gives (int)(1080 / 7.8) = 138.
            double onDeviceAdj = 1;
            if (Device.RuntimePlatform == Device.UWP && Device.Idiom == TargetIdiom.Phone) onDeviceAdj = 1.2;
            else if (Device.RuntimePlatform == Device.iOS) onDeviceAdj = 1.2;

            // Portrait means height strictly greater than width, so a square screen takes the
            // height branch; e.g. an Android landscape height of 720 gives (int)(720 / 9) = 80.
            if (ScreenHeight > ScreenWidth)
                CardSize = (int)(ScreenWidth / (6.5 * onDeviceAdj * CardSizeMultiplier));
            else
                CardSize = (int)(ScreenHeight / (9 * onDeviceAdj));

            // CardActualSize is derived from the new CardSize, replacing the default of 170.
            CardActualSize = ImageHelper.GetCardActualSize(CardSize);
        }
    }
}
