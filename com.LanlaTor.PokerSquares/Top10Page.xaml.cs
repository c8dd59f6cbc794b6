/*
 * Shows a top-ten leaderboard page that fetches four ranked score lists from a web API and lets
 * the user switch which one is shown. Each appearance or refresh tap calls Update, which marks the
 * page busy and posts a request on a background task. The WebApi object raises Completed or
 * Failed, and both handlers clear the busy state. On success the result is kept in top10Info, and
 * UpdateLayout rebuilds the rows on the main thread for whichever list top10Type selects. The menu
 * only changes top10Type and redraws from the stored result without a new fetch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using com.LanlaTor.PokerSquares.Controls;
using com.LanlaTor.PokerSquares.Classes;
using com.LanlaTor.PokerSquares.Shared.Classes;
using com.LanlaTor.PokerSquares.Shared.DTO;
using LanlaTor.AppShared.Classes;
namespace com.LanlaTor.PokerSquares
{
    public partial class Top10Page : ContentPage
    {
        /// <summary>
        /// Created once in the constructor with its Completed and Failed handlers attached, so
        /// every request from this page reports back through those two handlers.
        /// </summary>
        WebApi webApi;
        /// <summary>
        /// Last successful response; stays null until the first fetch succeeds, and UpdateLayout
        /// draws nothing while it is null.
        /// </summary>
        DroTop10 top10Info;
        /// <summary>
        /// Selects which of the four lists in top10Info is shown and how CreateTop10Info formats
        /// each row's score.
        /// </summary>
        enum enumTop10Types : int
        {
            TopWinRatio,
            TopAvgScores,
            TopScores,
            GamesPlayed
        }
        /// <summary>
        /// The win-ratio list is shown first until the user picks another from the menu.
        /// </summary>
        enumTop10Types top10Type = enumTop10Types.TopWinRatio;
        /// <summary>
        /// InitLayout needs the XAML-named elements, so it must run after InitializeComponent; any
        /// exception is tracked instead of breaking page construction.
        /// </summary>
        public Top10Page()
        {
            try
            {
                InitializeComponent();
                NavigationPage.SetHasNavigationBar(this, false);
                InitLayout();
                this.Appearing += Top10Page_Appearing;
                AdControl.AdUnitId = Globals.AdMobBannerId;
                webApi = new WebApi(Globals.BaseAddress, Globals.WebApiPassword, Globals.Salt, Globals.Auth);
                webApi.Completed += WebApi_Completed;
                webApi.Failed += WebApi_Failed;
            }
            catch (Exception exc)
            {
                exc.TrackException();
            }
        }
        /// <summary>
        /// Every appearance starts a fresh fetch, so returning to the page reloads the lists.
        /// </summary>
        void Top10Page_Appearing(object sender, EventArgs e)
        {
            try
            {
                Update();
                if (Device.RuntimePlatform == Device.Android)
                {
                    // On Android, after a one-second wait on a background task, the banner is
                    // hidden and then shown again from the main thread.
                    Task.Factory.StartNew(() =>
                    {
                        System.Threading.Thread.Sleep(1000);
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            AdControl.IsVisible = false;
                            AdControl.IsVisible = true;
                        });
                    });
                }
            }
            catch (Exception exc)
            {
                exc.TrackException();
            }
        }
        /// <summary>
        /// The second argument names the request that finished and the sender carries its result: a
        /// string for the connection check, a DroTop10 for the scores. Alerts are marshalled to the
        /// main thread because this can run off it.
        /// </summary>
        private void WebApi_Completed(object sender, string e)
        {
            try
            {
                if (e == UrlPokerSquares.CheckConnection)
                {
                    // The connection check passes when the reply contains "ok" in any letter case;
                    // anything else shows the connection error.
                    if (!((string)sender).ToLower().Contains("ok"))
                    {
                        Device.BeginInvokeOnMainThread(() => DisplayAlert(StringResources.errorServerConnection, "", "OK"));
                    }
                }
                else if (e == UrlPokerSquares.GetTop10Scores)
                {
                    // Stored before checking Ok, so a failed reply replaces the previous result
                    // even though the layout is not redrawn.
                    top10Info = (DroTop10)sender;
                    if (top10Info.Ok)
                    {
                        UpdateLayout();
                    }
                    else
                    {
                        Device.BeginInvokeOnMainThread(() => DisplayAlert("", top10Info.Message, "OK"));
                    }
                }
            }
            catch (Exception exc)
            {
                exc.TrackException();
            }
            // Runs after the try block, so the busy state is cleared even when handling the result
            // throws.
            IsWorking = false;
        }
        private void WebApi_Failed(object sender, string e)
        {
            try
            {
                // A cancelled request returns here without reaching the IsWorking reset below; the
                // code that cancels requests has already set IsWorking to false.
                if ((string)sender == "A task was canceled.")
                {
                    return;
                }
                // Failures are only tracked, not shown to the user; the tracked entry records
                // which request failed and the sender's text.
                if (e == UrlPokerSquares.CheckConnection)
                {
                    SharedHelper.TrackException("Top10Page:WebApi_Failed",
                                                new string[] {"Error: " + StringResources.errorServerConnection,
                                                              "Sender: " + sender
                                                             });
                }
                else if (e == UrlPokerSquares.GetTop10Scores)
                {
                    SharedHelper.TrackException("Top10Page:WebApi_Failed",
                                                new string[] {"URL: " + UrlPokerSquares.GetTop10Scores,
                                                              "Sender: " + sender
                                                             });
                }
            }
            catch (Exception exc)
            {
                exc.TrackException();
            }
            IsWorking = false;
        }
        /// <summary>
        /// Sets the images, the tap handlers for refresh and menu, and the title; the spinner
        /// starts hidden until the first Update.
        /// </summary>
        private void InitLayout()
        {
            try
            {
                ActivityIndicator.IsVisible = false;
                imgBackground.Source = ImageHelper.GetImage("Background.jpg");
                imgRefresh.Source = ImageHelper.GetImage("refresh.png");
                imgRefresh.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => Update()) });
                imgMenu.Source = ImageHelper.GetImage("menu.png");
                imgMenu.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => ShowMenu()) });
                lblTop10.Text = StringResources.Top10;
            }
            catch (Exception exc)
            {
                exc.TrackException();
            }
        }
        /// <summary>
        /// Behaves like the hardware back button, except it shows no interstitial ad: while busy it
        /// cancels the request and stays, otherwise it leaves the page.
        /// </summary>
        void ImgBack_Tapped(object sender, EventArgs e)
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
            catch (Exception exc)
            {
                exc.TrackException();
            }
        }
        /// <summary>
        /// Any navigation outside the ad address prefix opens in the device browser, and the web
        /// view is sent back to the ad page so the link does not replace the ad.
        /// </summary>
        void WebView_Navigated(object sender, WebNavigatedEventArgs e)
        {
            if (!e.Url.StartsWith("http://www.lanlator.com/ads/"))
            {
                Device.OpenUri(new Uri(e.Url));
                ((WebView)sender).Source = new UrlWebViewSource { Url = "http://www.lanlator.com/ads/PokerSquaresResponsive.aspx" };
            }
        }
        /// <summary>
        /// Can be called from the web API callback thread, so all view changes are queued onto the
        /// main thread.
        /// </summary>
        private void UpdateLayout()
        {
            try
            {
                if (top10Info == null)
                {
                    return;
                }
                Device.BeginInvokeOnMainThread(() =>
                    {
                        // If top10Type matched no branch the empty list would leave the content
                        // cleared with no rows.
                        var top10 = new List<DroTop10UserScore>();
                        if (top10Type == enumTop10Types.GamesPlayed)
                        {
                            top10 = top10Info.GamesPlayed;
                            lblListInfo.Text = StringResources.Top10GamesPlayed;
                        }
                        else if (top10Type == enumTop10Types.TopAvgScores)
                        {
                            top10 = top10Info.TopAvgScores;
                            lblListInfo.Text = StringResources.Top10AvgScores;
                        }
                        else if (top10Type == enumTop10Types.TopScores)
                        {
                            top10 = top10Info.TopScores;
                            lblListInfo.Text = StringResources.Top10TopScores;
                        }
                        else if (top10Type == enumTop10Types.TopWinRatio)
                        {
                            top10 = top10Info.TopWinRatio;
                            lblListInfo.Text = StringResources.Top10WinRatio;
                        }
                        // Old rows and separators are removed first, so switching lists never
                        // mixes entries.
                        slTop10Content.Children.Clear();
                        var position = 1;
                        foreach (var userScore in top10)
                        {
                            // A separator goes before every row except the first; for three users
                            // the children are row, line, row, line, row, which is five in all.
                            if (slTop10Content.Children.Any())
                            {
                                slTop10Content.Children.Add(new BoxView
                                {
                                    HorizontalOptions = LayoutOptions.Fill,
                                    HeightRequest = 2,
                                    Color = Color.White
                                });
                            }
                            // Positions start at 1 and follow the order of the list as received
                            // from the server.
                            slTop10Content.Children.Add(CreateTop10Info(userScore, position++));
                        }
                    }
                );
            }
            catch (Exception exc)
            {
                exc.TrackException();
            }
        }
        /// <summary>
        /// Picking a list only changes top10Type and redraws from the stored data; no new request
        /// is sent.
        /// </summary>
        private async void ShowMenu()
        {
            try
            {
                var labels = new List<string>();
                labels.Add(StringResources.Top10WinRatio);
                labels.Add(StringResources.Top10AvgScores);
                labels.Add(StringResources.Top10GamesPlayed);
                labels.Add(StringResources.Top10TopScores);
                // On iOS the sheet gets a cancel button; elsewhere null leaves it out.
                var cancel = Device.RuntimePlatform == Device.iOS ? StringResources.MenuCancel : null;
                var action = await DisplayActionSheet(StringResources.Top10,
                                                      cancel,
                                                      null,
                                                      labels.ToArray());
                // A dismissed sheet returns text that matches none of the labels, so top10Type
                // stays as it was and the redraw shows the same list.
                if (action == StringResources.Top10WinRatio)
                {
                    top10Type = enumTop10Types.TopWinRatio;
                }
                else if (action == StringResources.Top10AvgScores)
                {
                    top10Type = enumTop10Types.TopAvgScores;
                }
                else if (action == StringResources.Top10GamesPlayed)
                {
                    top10Type = enumTop10Types.GamesPlayed;
                }
                else if (action == StringResources.Top10TopScores)
                {
                    top10Type = enumTop10Types.TopScores;
                }
                UpdateLayout();
            }
            catch (Exception exc)
            {
                exc.TrackException();
            }
        }
        protected override bool OnBackButtonPressed()
        {
            try
            {
                base.OnBackButtonPressed();
                // Returning true while busy keeps the page after the request is cancelled, and
                // marks it handled when idle because the page pops itself.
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
                    // The interstitial is shown only when leaving the page, not when the back
                    // press just cancels a request.
                    Globals.ShowInterstitialAds();
                    Navigation.PopAsync();
                    return true;
                }
            }
            catch
            {
            }
            // Exceptions are swallowed here, and the press is still reported as handled.
            return true;
        }
        /// <summary>
        /// Sets the busy state before starting the request, so the refresh icon is hidden and
        /// cannot start a second fetch; the result arrives through WebApi_Completed or
        /// WebApi_Failed.
        /// </summary>
        private void Update()
        {
            IsWorking = true;
            Task.Factory.StartNew(() =>
            {
                var dtoBase = new global::LanlaTor.AppShared.Dto.DtoBase();
                webApi.PostDataEncrypted<DroTop10>(UrlPokerSquares.GetTop10Scores, dtoBase);
            });
        }
        /// <summary>
        /// The getter reads the spinner's state, but the setter queues its change onto the main
        /// thread, so a read right after a write can still return the old value.
        /// </summary>
        bool IsWorking
        {
            get
            {
                return ActivityIndicator.IsRunning;
            }
            set
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    // When turning on, refresh is hidden before the spinner appears; when turning
                    // off, the spinner stops before refresh returns, so both are never visible
                    // together.
                    if (value)
                    {
                        imgRefresh.IsVisible = !value;
                    }
                    ActivityIndicator.IsVisible = value;
                    ActivityIndicator.IsRunning = value;
                    if (!value)
                    {
                        imgRefresh.IsVisible = !value;
                    }
                });
            }
        }
        /// <summary>
        /// Builds one horizontal row: position number, avatar, a column with the name and games
        /// played, and a score label on the right.
        /// </summary>
        private StackLayout CreateTop10Info(DroTop10UserScore userScore, int position)
        {
            var mainLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.Fill
            };
            mainLayout.Children.Add(new Label
                {
                    Text = position.ToString(),
                    TextColor = Color.White,
                    FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
                    FontAttributes = FontAttributes.Bold,
                    HorizontalOptions = LayoutOptions.Start,
                    HorizontalTextAlignment = TextAlignment.Start,
                    VerticalTextAlignment = TextAlignment.Center,
                    VerticalOptions = LayoutOptions.Start,
                    Margin = new Thickness(10, 5, 10, 5)
            });
            var image = new Image
            {
                WidthRequest = 32,
                HeightRequest = 32,
                Aspect = Aspect.AspectFit,
            };
            // A server image path is joined to the image base address and cached for five days; a
            // missing or blank path shows the bundled unknown-user picture.
            if (!string.IsNullOrWhiteSpace(userScore.ImageUrl))
            {
                image.Source = new UriImageSource
                {
                    Uri = new Uri(Globals.ImgBaseAddress + userScore.ImageUrl),
                    CachingEnabled = true,
                    CacheValidity = new TimeSpan(5, 0, 0, 0)
                };
            }
            else
            {
                image.Source = ImageHelper.GetImage("UnknownUser.png");
            }
            mainLayout.Children.Add(image);
            var mainInfoLayout = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                Margin = new Thickness(5, 0, 0, 0)
            };
            mainLayout.Children.Add(mainInfoLayout);
            mainInfoLayout.Children.Add(new Label
                {
                    Text = userScore.Username,
                    TextColor = Color.White,
                    FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                    FontAttributes = FontAttributes.Bold,
                    HorizontalTextAlignment = TextAlignment.Start,
                    HorizontalOptions = LayoutOptions.StartAndExpand,
                    VerticalOptions = LayoutOptions.StartAndExpand,
                    VerticalTextAlignment = TextAlignment.Start
            });
            // The games-played sub-line is skipped on the games-played list, because that count is
            // already the row's score.
            if (top10Type != enumTop10Types.GamesPlayed)
            {
                mainInfoLayout.Children.Add(new Label
                {
                    Text = StringResources.Top10GamesPlayed + ": " + userScore.GamesPlayed.ToString(),
                    TextColor = Color.White,
                    FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                    FontAttributes = FontAttributes.None,
                    HorizontalTextAlignment = TextAlignment.Start,
                    HorizontalOptions = LayoutOptions.StartAndExpand,
                    VerticalOptions = LayoutOptions.End
                });
            }
            var scoreText = "";
            if (top10Type == enumTop10Types.TopWinRatio)
            {
                // Score is a fraction here: 0.4567 becomes 45.67, which rounds to 45.7 and is
                // shown as "45.7%".
                scoreText = string.Format("{0}%", Math.Round((userScore.Score * 100), 1));
            }
            else if (top10Type == enumTop10Types.GamesPlayed)
            {
                // This list shows the games count instead of Score.
                scoreText = string.Format("{0}", userScore.GamesPlayed);
            }
            else if (top10Type == enumTop10Types.TopAvgScores)
            {
                // Averages are rounded to one decimal place; 123.456 is shown as "123.5pts".
                scoreText = string.Format("{0}pts", Math.Round(userScore.Score, 1));
            }
            else if (top10Type == enumTop10Types.TopScores)
            {
                // Top scores are shown without rounding.
                scoreText = string.Format("{0}pts", userScore.Score);
            }
            // The score label does not wrap, so long values stay on one line at the end of the
            // row.
            mainLayout.Children.Add(new Label
                {
                    Text = scoreText,
                    TextColor = Color.White,
                    LineBreakMode = LineBreakMode.NoWrap,
                    BackgroundColor = Color.Blue,
                    FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                    FontAttributes = FontAttributes.Bold,
                    HorizontalTextAlignment = TextAlignment.Start,
                    VerticalTextAlignment = TextAlignment.Start,
                    VerticalOptions = LayoutOptions.Start,
                    HorizontalOptions = LayoutOptions.End
            });
            return mainLayout;
        }
    }
}
