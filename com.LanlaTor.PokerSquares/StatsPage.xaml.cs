/*
 * Loads and shows server-side game statistics on a page that requests them once, when it is
 * constructed. The constructor builds the layout, creates a WebApi client from global settings,
 * hooks its Completed and Failed events, and posts an encrypted stats request. The spinner's
 * running state, exposed as IsWorking, doubles as the request-pending flag. Results come back
 * through the two event handlers, keyed by the request URL. On success the labels are filled and
 * two user lists are built; on failure an alert is shown. Back navigation, from the image or the
 * hardware button, first cancels a pending request and pops the page only when nothing is loading.
 */
using LanlaTor.AppShared.Classes;
using LanlaTor.AppShared.Dto;
using System;
using System.Collections.Generic;
using System.Linq;
using com.LanlaTor.PokerSquares.Shared;
using com.LanlaTor.PokerSquares.Shared.Classes;
using com.LanlaTor.PokerSquares.Shared.DTO;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using com.LanlaTor.PokerSquares.Classes;

namespace com.LanlaTor.PokerSquares
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class StatsPage : ContentPage
    {
        #region Private Members
        /// <summary>
        /// Created once in the constructor and shared by every handler; its events are the only
        /// path by which responses reach this page.
        /// </summary>
        private WebApi webApi;
        #endregion
        #region Constructor
        public StatsPage()
        {
            InitializeComponent();
            NavigationPage.SetHasNavigationBar(this, false);
            InitLayout();
            webApi = new WebApi(Globals.BaseAddress, Globals.WebApiPassword, Globals.Salt, Globals.Auth);
            // The handlers are attached before InitStats posts the request, so the first response
            // has somewhere to go.
            webApi.Completed += WebApi_Completed;
            webApi.Failed += WebApi_Failed;
            Appearing += StatsPage_Appearing;
            InitStats();
        }
        #endregion
        #region Methods
        private void InitLayout()
        {
            try
            {
                ActivityIndicator.IsVisible = false;
                imgBackground.Source = ImageHelper.GetImage("Background.jpg");
                MessagingCenter.Send<string>("LoadInterstitialAds", "LoadInterstitialAds");
            }
            catch (Exception e)
            {
                SharedHelper.TrackException(e);
            }
        }

        private void InitStats()
        {
            // Marked busy before posting, so both back handlers treat the page as loading until
            // Completed or Failed clears the flag.
            IsWorking = true;
            // A bare DtoBase is sent, because the stats call takes no parameters of its own.
            var dto = new DtoBase();
            webApi.PostDataEncrypted<DroStats>(UrlPokerSquares.GetStats, dto);
        }

        private void StatsPage_Appearing(object sender, EventArgs e)
        {
        }
        /// <summary>
        /// The state is read back from the ActivityIndicator rather than a separate field, so the
        /// spinner and the busy flag can never disagree.
        /// </summary>
        private bool IsWorking
        {
            get => ActivityIndicator.IsRunning;
            set
            {
                ActivityIndicator.IsVisible = value;
                ActivityIndicator.IsRunning = value;
            }
        }

        /// <summary>
        /// Same two-step rule as the hardware back button: while busy, a tap only stops the spinner
        /// and cancels the request; when idle, it leaves the page.
        /// </summary>
        private void ImgBack_Tapped(object sender, EventArgs e)
        {
            try
            {
                if (IsWorking)
                {
                    IsWorking = false;
                    if (webApi.IsRunning)
                    {
                        webApi.CancelPendingRequests();
                    }
                }
                else
                {
                    Navigation.PopAsync();
                }
            }
            catch (Exception ex)
            {
                SharedHelper.TrackException(ex);
            }
        }

        protected override bool OnBackButtonPressed()
        {
            try
            {
                base.OnBackButtonPressed();
                // While a request is in flight, the first back press only stops the spinner and
                // cancels the request, and returning true keeps the page open; a second press
                // then leaves the page.
                if (IsWorking)
                {
                    IsWorking = false;
                    if (webApi.IsRunning)
                    {
                        webApi.CancelPendingRequests();
                    }
                    return true;
                }
                else
                {
                    Navigation.PopAsync();
                    return true;
                }
            }
            catch
            {

            }
            // Reached only when an exception escapes the try block; back is still consumed, so the
            // page stays open.
            return true;
        }
        private void WebApi_Completed(object sender, string e)
        {
            try
            {
                IsWorking = false;
                // The event argument is the URL of the finished request, and the sender carries
                // the payload: a string for CheckConnection and a DroStats for GetStats. Each cast
                // therefore depends on its branch.
                if (e == UrlPokerSquares.CheckConnection)
                {
                    string msg = (string)sender;
                    // The check ignores case, so "OK" or "ok" passes; any reply without "ok" in it
                    // is reported as a connection error.
                    if (msg.ToLower().Contains("ok") == false)
                    {
                        DisplayAlert(StringResources.errorServerConnection, "", "OK");
                    }
                }
                else if (e == UrlPokerSquares.GetStats)
                {
                    var dro = (DroStats)sender;
                    if (dro.Ok)
                    {
                        lblActiveGames.Text = dro.ActiveGames.ToString();
                        lblActiveUsersToday.Text = dro.ActiveUsersToday.ToString();
                        lblActiveUsersLast7Days.Text = dro.ActiveUsersLast7Days.ToString();
                        lblActiveUsersLast30Days.Text = dro.ActiveUsersLast30Days.ToString();
                        lblTotalGamesPlayed.Text = dro.TotalGamesPlayed.ToString();
                        // The "0.#%" format multiplies by 100 and keeps at most one decimal:
                        // 0.4567 shows as "45.7%" and 0.5 as "50%".
                        lblRepetedPlayersPerc.Text = dro.RepetedPlayersPerc.ToString("0.#%");
                        lblAndroidDevices.Text = dro.AndroidDevices.ToString();
                        lblUwpDevices.Text = dro.UwpDevices.ToString();
                        lblIosDevices.Text = dro.IosDevices.ToString();
                        // Rows are appended to whatever the layouts already contain.
                        AddUsersToStackLayout(slLast7JoinedUsers, dro.Last7JoinedUsers);
                        AddUsersToStackLayout(slLast7ActiveUsers, dro.Last7ActiveUsers);
                    }
                    else
                    {
                        DisplayAlert("Get stats failed!", dro.Message, "OK");
                    }
                }
            }
            catch (Exception ex)
            {
                DisplayAlert("Error", "Unexpected error: " + ex.Message, "OK");
            }
        }

        /// <summary>
        /// Adds one horizontal row per user: an avatar and a label. A 2-unit white separator goes
        /// before each row unless the layout is still empty, so 3 users added to an empty layout
        /// give 3 rows and 2 separators. A null list throws into the caller's catch, which shows an
        /// alert.
        /// </summary>
        private void AddUsersToStackLayout(StackLayout slUsers, List<DeoUserInfo> users)
        {
            foreach (var lastUser in users)
            {
                if (slUsers.Children.Any())
                {
                    slUsers.Children.Add(new BoxView { HorizontalOptions = LayoutOptions.Fill, Color = Color.White, HeightRequest = 2 });
                }
                var stlJoinedUser = new StackLayout { Orientation = StackOrientation.Horizontal, VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.Fill, Margin = new Thickness(5, 5, 5, 0) };
                var imgUserImage = new Image { HeightRequest = 32, WidthRequest = 32, Aspect = Aspect.AspectFit, HorizontalOptions = LayoutOptions.Start, VerticalOptions = LayoutOptions.Center };
                // With no ImageUrl, the 32x32 image gets no source but still takes up its space in
                // the row. The URI is built by plain concatenation, and a malformed result throws
                // into the caller's catch. Downloaded images are cached for five days.
                if (string.IsNullOrWhiteSpace(lastUser.ImageUrl) == false)
                {
                    imgUserImage.Source = new UriImageSource
                    {
                        Uri = new Uri(Globals.ImgBaseAddress + lastUser.ImageUrl),
                        CachingEnabled = true,
                        CacheValidity = new TimeSpan(5, 0, 0, 0)
                    };
                }
                stlJoinedUser.Children.Add(imgUserImage);
                var lblUserInfo = new Label
                {
                    Text = lastUser.Username + " (" + lastUser.DeviceType + ") " + lastUser.Message,
                    TextColor = Color.White,
                    FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                    FontAttributes = FontAttributes.Bold,
                    HorizontalTextAlignment = TextAlignment.Start,
                    HorizontalOptions = LayoutOptions.StartAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    Margin = new Thickness(5, 0, 0, 0)
                };
                stlJoinedUser.Children.Add(lblUserInfo);
                slUsers.Children.Add(stlJoinedUser);
            }
        }
        private void WebApi_Failed(object sender, string e)
        {
            try
            {
                // The spinner is cleared before the cancel check, so even a silently dropped
                // failure leaves the page idle, and the next back press navigates.
                IsWorking = false;
                // A failure whose text is the default canceled-task message gets no alert, so a
                // cancellation reported this way stays silent.
                if ((string)sender == "A task was canceled.")
                {
                    return;
                }
                if (e == UrlPokerSquares.CheckConnection)
                {
                    DisplayAlert(StringResources.errorServerConnection, "", "OK");
                }
                else if (e == UrlPokerSquares.GetStats)
                {
                    DisplayAlert(StringResources.errorGetUserInfo, (string)sender, "OK");
                }
            }
            catch (Exception ex)
            {
                DisplayAlert("Error", "Unexpected error: " + ex.Message, "OK");
            }
        }
        #endregion
    }
}
