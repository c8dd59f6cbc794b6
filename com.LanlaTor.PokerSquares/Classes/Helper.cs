/*
 * Static helpers for shared UI and app services: a page body laid over a full-size background
 * image, ad requests sent through MessagingCenter, and posting the device's push token to the web
 * API for a logged-in user.
 */
using com.LanlaTor.PokerSquares.Shared.Classes;
using com.LanlaTor.PokerSquares.Shared.DTO;
using LanlaTor.AppShared.Classes;
using Xamarin.Forms;

namespace com.LanlaTor.PokerSquares.Classes
{
    public class Helper
    {
        public static RelativeLayout CreateMainContent(View content)
        {
            var relativeLayout = new RelativeLayout { HorizontalOptions = LayoutOptions.Fill, VerticalOptions = LayoutOptions.Fill };
            var image = new Image { Source = ImageHelper.GetImage("Background.jpg"), Aspect = Aspect.Fill };

            // The background goes in first so it is drawn beneath the content, and both are pinned
            // to the parent's full width and height.
            relativeLayout.Children.Add(image, Constraint.Constant(0.0), Constraint.Constant(0.0),
                                                Constraint.RelativeToParent((parent) => parent.Width),
                                                Constraint.RelativeToParent((parent) => parent.Height));

            relativeLayout.Children.Add(content, Constraint.Constant(0.0), Constraint.Constant(0.0),
                                                Constraint.RelativeToParent((parent) => parent.Width),
                                                Constraint.RelativeToParent((parent) => parent.Height));

            return relativeLayout;
        }

        public static bool ShowInterstitialAds()
        {
            // The load message is sent before the show message, and the method returns true
            // whatever the subscribers do.
            MessagingCenter.Send("LoadInterstitialAds", "LoadInterstitialAds");
            MessagingCenter.Send("ShowInterstitialAds", "ShowInterstitialAds");
            return true;
        }

        public static void SendUserPushToken(string pushToken)
        {
            // A UserId of -1 means no user is known, so no token is sent.
            if (Globals.UserId == -1)
            {
                return;
            }

            var webApi = new WebApi(Globals.BaseAddress, Globals.WebApiPassword, Globals.Salt, Globals.Auth);
            var dto = new DtoPushToken()
            {
                UserId = Globals.UserId,
                DeviceType = Xamarin.Forms.Device.RuntimePlatform,
                PushToken = pushToken,
            };
            webApi.PostDataEncrypted(UrlPokerSquares.PushToken, dto);
        }


    }
}
