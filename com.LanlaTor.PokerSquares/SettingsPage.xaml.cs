/*
 * Shows and edits the signed-in user's account and the app's local preferences. The constructor
 * builds the layout, creates one WebApi client whose Completed and Failed events drive all server
 * replies, and posts an encrypted user-info request. That reply fills Globals.UserInfo, which the
 * Appearing handler reads again to refresh the labels on each return from the edit pages. The
 * IsWorking flag, kept in the activity indicator, blocks navigation to the sub-pages while a
 * request runs, and lets the back actions cancel the request instead of leaving. Switch changes
 * and logout write straight to Globals.Settings and save at once.
 */
using LanlaTor.AppShared.Classes;
using com.LanlaTor.PokerSquares.Classes;
using com.LanlaTor.PokerSquares.Shared;
using com.LanlaTor.PokerSquares.Shared.Classes;
using com.LanlaTor.PokerSquares.Shared.DTO;
using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;

namespace com.LanlaTor.PokerSquares
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsPage : ContentPage
    {
        private WebApi webApi;

        public SettingsPage()
        {
            InitializeComponent();

            NavigationPage.SetHasNavigationBar(this, false);

            InitLayout();

            // Both handlers are attached before InitUserAccount posts its request, so its reply is
            // sure to reach this page.
            webApi = new WebApi(Globals.BaseAddress, Globals.WebApiPassword, Globals.Salt, Globals.Auth);
            webApi.Completed += WebApi_Completed;
            webApi.Failed += WebApi_Failed;

            this.Appearing += SettingsPage_Appearing;

            InitUserAccount();

            InitSettings();
        }

        /// <summary>
        /// Any failure while loading images or strings is only tracked, so the page still opens
        /// without them.
        /// </summary>
        private void InitLayout()
        {
            try
            {
                ActivityIndicator.IsVisible = false;
                imgBackground.Source = ImageHelper.GetImage("Background.jpg");
                btnLogout.Text = StringResources.SettingsbtnLogout;
            }
            catch (Exception ex)
            {
                ex.TrackException();
            }
        }

        /// <summary>
        /// Sets the busy state before the request starts. Taps on the user-info and password rows
        /// are ignored until a reply or a cancellation clears it, so neither edit page opens while
        /// the account is still loading.
        /// </summary>
        private void InitUserAccount()
        {
            IsWorking = true;
            webApi.PostDataEncrypted<DeoUserInfo>(UrlPokerSquares.GetUserInfo, Globals.UserId);

            slUserinfo.GestureRecognizers.Add(new TapGestureRecognizer()
            { Command = new Command(() =>
            {
                if (!IsWorking)
                {
                    Navigation.PushAsync(new UpdateUserInfoPage());
                }
            })});

            slPassword.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(() =>
                {
                    if (!IsWorking)
                    {
                        Navigation.PushAsync(new ChangePasswordPage());
                    }
                })
            });
        }

        private void InitSettings()
        {
            // Each switch gets its saved value before its Toggled handler is attached, so the
            // first value is not saved back again.
            swVibrateNotification.IsToggled = Globals.Settings.VibrateNotification;
            swVibrateNotification.Toggled += SwVibrateNotification_Toggled;

            swSoundNotification.IsToggled = Globals.Settings.SoundNotification;
            swSoundNotification.Toggled += SwSoundNotification_Toggled;

            swAutoScrollToPlayerTable.IsToggled = Globals.Settings.AutoScrollToPlayerTable;
            swAutoScrollToPlayerTable.Toggled += SwAutoScrollToPlayerTable_Toggled;

            // For version 1.2 with build 34 the label reads "1.2 (34)". A null version string
            // gives just " (34)".
            lblAppVersion.Text = AppInfo.VersionString ?? "";
            lblAppVersion.Text += " (" + AppInfo.BuildString + ")";

        }

        /// <summary>
        /// Refreshes from the stored Globals.UserInfo each time the page shows, such as after an
        /// edit page is closed. Nothing changes until the first user-info reply has been stored.
        /// </summary>
        private void SettingsPage_Appearing(object sender, EventArgs e)
        {
            if (Globals.UserInfo != null)
            {
                SetUserImage();

                lblUsername.Text = Globals.UserInfo.Username;

                lblEmail.Text = Globals.UserInfo.Email;

                lblPassword.Text = "";
                // The label shows one asterisk per character, so a 6-character password shows
                // "******".
                foreach (char ch in Globals.UserInfo.Password.ToArray())
                {
                    lblPassword.Text += "*";
                }
            }
        }

        /// <summary>
        /// Needs Globals.UserInfo to be set, which both callers check first. An empty image path
        /// gives the bundled placeholder. Otherwise the URL is the image base address joined to the
        /// stored path, cached for 5 days.
        /// </summary>
        private void SetUserImage()
        {
            if (string.IsNullOrEmpty(Globals.UserInfo.ImageUrl))
            {
                imgUserPicture.Source = ImageHelper.GetImage("UnknownUser.png");
            }
            else
            {
                imgUserPicture.Source = new UriImageSource
                {
                    Uri = new Uri(Globals.ImgBaseAddress + Globals.UserInfo.ImageUrl),
                    CachingEnabled = true,
                    CacheValidity = new TimeSpan(5, 0, 0, 0)
                };
            }
        }

        /// <summary>
        /// The activity indicator's IsRunning is the only place the busy state is kept. The setter
        /// also toggles visibility so the spinner hides when idle.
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
        /// Each switch handler stores its value and saves the settings at once, so no separate save
        /// step is needed on leaving the page.
        /// </summary>
        private void SwAutoScrollToPlayerTable_Toggled(object sender, ToggledEventArgs e)
        {
           Globals.Settings.AutoScrollToPlayerTable = swAutoScrollToPlayerTable.IsToggled;
           Globals.Settings.Save();
        }

        private void SwVibrateNotification_Toggled(object sender, ToggledEventArgs e)
        {
            Globals.Settings.VibrateNotification = swVibrateNotification.IsToggled;
            Globals.Settings.Save();
        }

        private void SwSoundNotification_Toggled(object sender, ToggledEventArgs e)
        {
            Globals.Settings.SoundNotification = swSoundNotification.IsToggled;
            Globals.Settings.Save();
        }

        /// <summary>
        /// While busy, the first tap only cancels the running request and the page stays. The next
        /// tap, once idle, goes back.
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
                ex.TrackException();
            }
        }

        protected override bool OnBackButtonPressed()
        {
            try
            {
                // The base result is ignored, and every path below returns true.
                base.OnBackButtonPressed();

                // Returning true while busy keeps the page after cancelling; otherwise the page
                // pops itself and returns true to mark the press handled.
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
            catch {}

            // Reached only when the code above throws. True still marks the press handled, so the
            // system takes no back action of its own.
            return true;
        }

        /// <summary>
        /// The sender holds the reply payload and e holds the URL that identifies which request
        /// finished. Any exception here, such as a failed cast, ends in a generic alert.
        /// </summary>
        private void WebApi_Completed(object sender, string e)
        {
            try
            {
                IsWorking = false;

                if (e == UrlPokerSquares.CheckConnection)
                {
                    // The check ignores case, so any reply containing "OK" counts as a good
                    // connection.
                    if (!((string)sender).ToLower().Contains("ok"))
                    {
                        DisplayAlert(StringResources.errorServerConnection, "", "OK");
                    }
                }
                else if (e == UrlPokerSquares.GetUserInfo)
                {
                    DeoUserInfo userInfo = (DeoUserInfo)sender;

                    if (userInfo.Ok)
                    {
                        // Stored globally so later Appearing calls and other pages use this reply
                        // without a new request.
                        Globals.UserInfo = userInfo;

                        SetUserImage();

                        lblUsername.Text = userInfo.Username;

                        lblEmail.Text = userInfo.Email;

                        lblPassword.Text = "";
                        foreach (char ch in userInfo.Password.ToArray())
                        {
                            lblPassword.Text += "*";
                        }
                    }
                    else
                    {
                        DisplayAlert(StringResources.errorGetUserInfo, userInfo.Message, "OK");
                    }
                }
            }
            catch (Exception ex)
            {
                DisplayAlert("Error", "Unexpected error: " + ex.Message, "OK");
            }
        }

        private void WebApi_Failed(object sender, string e)
        {
            try
            {
                IsWorking = false;

                // A failure with exactly this message is treated as a cancellation, such as from
                // the back actions, and shows no alert.
                if ((string)sender == "A task was canceled.")
                {
                    return;
                }

                if (e == UrlPokerSquares.CheckConnection)
                {
                    DisplayAlert(StringResources.errorServerConnection, "", "OK");
                }
                else if (e == UrlPokerSquares.GetUserInfo)
                {
                    DisplayAlert(StringResources.errorGetUserInfo, (string)sender, "OK");
                }
            }
            catch (Exception ex)
            {
                DisplayAlert("Error", "Unexpected error: " + ex.Message, "OK");
            }
        }

        private void btnRemoveCompletedGames_Clicked(object sender, EventArgs e)
        {
            try
            {
                // Stores only the current time as a marker. No games are removed here.
                Globals.Settings.RemoveCompletedGames = DateTime.Now;
                Globals.Settings.Save();
            }
            catch (Exception ex)
            {
                ex.TrackException();
            }
        }

        private async void btnLogout_Clicked(object sender, EventArgs e)
        {
            try
            {
                // Nothing changes unless the user confirms.
                if (await this.DisplayAlert(StringResources.SettingsLogoutQuestion, "", StringResources.Yes, StringResources.No))
                {
                    // Credentials and identity are cleared and saved before any navigation, so the
                    // Login page starts with no stored user.
                    Globals.UserId = -1;
                    Globals.PushToken = null;
                    Globals.UserInfo = null;
                    Globals.Settings.Username = String.Empty;
                    Globals.Settings.Password = String.Empty;
                    Globals.Settings.Save();
                    // The stack is emptied to its root first, and then Login is pushed on the main
                    // page's navigation, which leaves Login on top of the root page.
                    await Navigation.PopToRootAsync();
                    await Application.Current.MainPage.Navigation.PushAsync(new Login());
                }
            }
            catch (Exception ex)
            {
                ex.TrackException();
            }
        }
    }
}
