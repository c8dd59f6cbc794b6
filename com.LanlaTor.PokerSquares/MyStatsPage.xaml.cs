/*
 * Loads and shows the current user's game statistics from a web API on a page with a background
 * image and banner ad. The constructor builds the layout, creates one WebApi whose Completed and
 * Failed events are wired before the stats request is posted. IsWorking drives the activity
 * indicator and also serves as the busy flag. Both result handlers pick their work from the
 * request URL passed as the event argument. The back tap and the hardware back button share one
 * rule: while busy they cancel the pending request, otherwise they leave the page.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using com.LanlaTor.PokerSquares.Classes;
using com.LanlaTor.PokerSquares.Controls;
using com.LanlaTor.PokerSquares.Shared.DTO;
using com.LanlaTor.PokerSquares.Shared.Classes;
using LanlaTor.AppShared.Classes;

namespace com.LanlaTor.PokerSquares
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MyStatsPage : ContentPage
    {
        /// <summary>
        /// Single WebApi instance shared by the stats request, the result handlers and both back
        /// handlers, which cancel its pending requests.
        /// </summary>
        private WebApi webApi;

        public MyStatsPage()
        {
            InitializeComponent();
            NavigationPage.SetHasNavigationBar(this, false);

            InitLayout();

            AdControl.AdUnitId = Globals.AdMobBannerId;

            webApi = new WebApi(Globals.BaseAddress, Globals.WebApiPassword, Globals.Salt, Globals.Auth);
            // Wired before InitStats runs, so the stats result reaches these handlers.
            webApi.Completed += WebApi_Completed;
            webApi.Failed += WebApi_Failed;

            InitStats();
            this.Appearing += MyStatsPage_Appearing;
        }

        private void InitLayout()
        {
            try
            {
                ActivityIndicator.IsVisible = false;

                imgBackground.Source = ImageHelper.GetImage("Background.jpg");

                MessagingCenter.Send<string>("LoadInterstitialAds", "LoadInterstitialAds");
            }
            catch (Exception ex)
            {
                ex.TrackException();
            }
        }

        private void MyStatsPage_Appearing(object sender, EventArgs e)
        {
            try
            {
                //adMobView fails to load ad on android device, this is a tricky way to reload it manually
                if (Device.RuntimePlatform == Device.Android)
                {
                    // Runs on a background task so the one-second sleep does not block the UI; the
                    // visibility toggle is marshalled back to the main thread because UI elements
                    // must be changed there.
                    Task.Factory.StartNew(() =>
                    {
                        System.Threading.Thread.Sleep(1000);

                        Device.BeginInvokeOnMainThread(() =>
                        {
                            this.AdControl.IsVisible = false;
                            this.AdControl.IsVisible = true;
                        });
                    });
                }
            }
            catch (Exception ex)
            {
                ex.TrackException();
            }
        }

        private void InitStats()
        {
            // Set before posting; WebApi_Completed, WebApi_Failed and the back handlers are what
            // clear it.
            this.IsWorking = true;

            DeoBase deo = new DeoBase
            {
                Authentication = Globals.Auth,
                Id = Globals.UserId
            };

            // WebApi_Completed casts its sender to DroMyStats when the URL matches GetMyStats, so
            // the type given here must match.
            webApi.PostDataEncrypted<DroMyStats>(UrlPokerSquares.GetMyStats, deo);
        }

        /// <summary>
        /// Reads the indicator's running state, while setting it changes both visibility and
        /// running, so the flag and the spinner never disagree.
        /// </summary>
        private bool IsWorking
        {
            get
            {
                return this.ActivityIndicator.IsRunning;
            }

            set
            {
                this.ActivityIndicator.IsVisible = value;
                this.ActivityIndicator.IsRunning = value;
            }
        }

        private void ImgBack_Tapped(object sender, EventArgs e)
        {
            try
            {
                // A first press while busy only cancels and clears the flag; a later press then
                // leaves the page.
                if (this.IsWorking)
                {
                    this.IsWorking = false;

                    if (webApi.IsRunning == true)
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
                // The base result is ignored and every path returns true, so the platform's
                // default back action never runs and navigation is handled here; any exception is
                // swallowed.
                base.OnBackButtonPressed();

                if (this.IsWorking)
                {
                    this.IsWorking = false;

                    if (webApi.IsRunning == true)
                    {
                        webApi.CancelPendingRequests();
                    }

                    return true;
                }

                // The interstitial is shown only on the path that actually leaves the page, not
                // when a request is cancelled.
                Globals.ShowInterstitialAds();
                Navigation.PopAsync();

                return true;
            }
            catch
            {
            }

            return true;
        }

        private void WebApi_Completed(object sender, string e)
        {
            try
            {
                this.IsWorking = false;

                // e is the URL of the finished request and sender carries its payload: a status
                // string for CheckConnection, a DroMyStats for GetMyStats.
                if (e == UrlPokerSquares.CheckConnection)
                {
                    string status = ((string)sender).ToLower();

                    // Lowercasing first makes the check case-insensitive, so "OK" becomes "ok" and
                    // passes.
                    if (status.Contains("ok") ==false)
                    {
                        DisplayAlert(StringResources.errorServerConnection, "", "OK");
                    }
                }
                else if (e == UrlPokerSquares.GetMyStats)
                {
                    DroMyStats dro = (DroMyStats)sender;

                    if (dro.Ok == true)
                    {
                        this.lblTopScore.Text = dro.TopScore.ToString() + "pts";
                        // "0.#" keeps at most one decimal, so 12.46 shows as "12.5pts" and 12.0 as
                        // "12pts".
                        this.lblAverageScore.Text = dro.AverageScore.ToString("0.#") +  "pts";

                        this.lblGamesPlayed.Text = dro.GamesPlayed.ToString();
                        this.lblGamesWon.Text = dro.GamedWon.ToString();
                        this.lblGamesLost.Text = dro.GamesLost.ToString();
                        this.lblGamesDraw.Text = dro.GamesDraw.ToString();
                        this.lblTimesResigned.Text = dro.TimesResigned.ToString();
                        // The percent format multiplies by 100, so 0.625 shows as "62.5%".
                        this.lblWinRatio.Text = dro.WinRatio.ToString("0.#%");
                    }
                    else
                    {
                        DisplayAlert("Get stats failed!", dro.Message, "OK");
                    }
                }
            }
            catch (Exception ex)
            {
                ex.TrackException();

                DisplayAlert("Error", "Unexpected error: " + ex.Message, "OK");
            }
        }

        private void WebApi_Failed(object sender, string e)
        {
            try
            {
                this.IsWorking = false;

                // A cancelled request is dropped silently, because the back handlers that cancel
                // it have already cleared the busy state.
                if (((string)sender) == "A task was canceled.")
                {
                    return;
                }

                if (e == UrlPokerSquares.CheckConnection)
                {
                    DisplayAlert(StringResources.errorServerConnection, "", "OK");
                }
                else if (e == UrlPokerSquares.GetMyStats)
                {
                    // Here sender is the failure message text, shown as the alert body.
                    DisplayAlert("", (string)sender, "OK");
                }
            }
            catch (Exception ex)
            {
                ex.TrackException();

                DisplayAlert("Error", "Unexpected error: " + ex.Message, "OK");
            }
        }

        private void WebView_Navigated(object sender, WebNavigatedEventArgs e)
        {
            // Any navigation outside the ad site opens in the system browser, and the web view is
            // then pointed back at the default ad page so it does not display the followed link.
            if (e.Url.StartsWith("http://www.pokersquares-ads.example/ads/") == false)
            {
                Device.OpenUri(new Uri(e.Url));

                //don't load this link again, reload the default ad site
                ((WebView)sender).Source = new UrlWebViewSource { Url = "http://www.pokersquares-ads.example/ads/PokerSquaresResponsive.aspx" };
            }
        }
    }
}
