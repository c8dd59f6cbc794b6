/*
 * Shows the signed-in user's poker squares games in sections by turn and status, and sends this
 * page's server requests through one WebApi instance. Requests are posted with PostDataEncrypted,
 * and their results come back to WebApi_Completed or WebApi_Failed, which compare the event string
 * with UrlPokerSquares constants to tell which request finished. A successful list response
 * replaces Globals.MyGames, and UpdateLayout then rebuilds every section from that shared list.
 * IsWorking is stored in the activity indicator and marks a request in flight: most posts set it,
 * the handlers clear it, and taps, the UWP timer and the back button check it. Refreshes come from
 * first appearance, app resume, push messages, the refresh icon and, on UWP, a 60-second timer.
 */
using LanlaTor.AppShared.Classes;
using System;
using System.Collections.Generic;
using System.Linq;
using com.LanlaTor.PokerSquares.Classes;
using com.LanlaTor.PokerSquares.Shared.Classes;
using com.LanlaTor.PokerSquares.Shared.DTO;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace com.LanlaTor.PokerSquares
{
    public partial class MyGames : ContentPage
    {

        /// <summary>
        /// Single client for the page. Its Completed and Failed events are wired in the
        /// constructor, so every response ends up in the two handlers no matter which method posted
        /// the request.
        /// </summary>
        private WebApi webApi;
        /// <summary>
        /// Welcome panel that CreateStartingLayout builds when the user has no games. It is null
        /// while the panel is not shown, and UpdateLayout removes the panel before each rebuild.
        /// </summary>
        private StackLayout slStartingLayout;
        /// <summary>
        /// Whether the UWP refresh timer should keep running. The timer callback returns this flag,
        /// so setting it false ends the timer at its next tick.
        /// </summary>
        private bool AllowRunUpdateTimer;
        /// <summary>
        /// Generation counter for the UWP timer. Each timer captures the value current when it
        /// starts, and a timer whose captured value no longer matches stops itself. For example,
        /// appear starts timer 1, disappear runs, then appear starts timer 2: timer 1's next tick
        /// sees 1 != 2 and returns false, so only timer 2 keeps refreshing.
        /// </summary>
        private int UpdateTimerNr;

        public MyGames()
		{
            try
            {
                // Must run before InitLayout, which sets images, taps and texts on the controls
                // that the XAML creates here.
                InitializeComponent();
                NavigationPage.SetHasNavigationBar(this, false);
                InitLayout();

                // Appearing loads or redraws the list, and both handlers start and stop the UWP
                // refresh timer.
                Appearing += MyGames_Appearing;
                Disappearing += MyGames_Disappearing;
                AdControl.AdUnitId = Globals.AdMobBannerId;

                // The connection settings all come from Globals. The two event hooks that follow
                // route every reply to this page's handlers.
                webApi = new WebApi(Globals.BaseAddress, Globals.WebApiPassword, Globals.Salt, Globals.Auth);
                webApi.Completed += WebApi_Completed;
                webApi.Failed += WebApi_Failed;


                // Removing the handler before adding it means this instance's OnResume is attached
                // to the shared app event at most once.
                Globals.App.OnResumeEvent -= OnResume;
                Globals.App.OnResumeEvent += OnResume;

                Globals.Log.Log("MyGames", "Started");

                // Push registration runs only on Android and iOS. On other platforms the page
                // depends on the refresh icon, resume and the UWP timer for updates.
                if (Device.RuntimePlatform == Device.Android || Device.RuntimePlatform == Device.iOS)
                {
                    // Skipped when the OneSignal instance is missing or UserId is -1.
                    if (OneSignalSDK.Xamarin.OneSignal.Default != null && Globals.UserId != -1)
                    {
                        // Links the push subscription to this user's id as both the external user
                        // id, in the form "UserId=<id>", and a tag. The current push token is then
                        // stored in Globals and passed on through Helper.SendUserPushToken.
                        OneSignalSDK.Xamarin.OneSignal.Default.SetExternalUserId(string.Format("UserId={0}", Globals.UserId));
                        OneSignalSDK.Xamarin.OneSignal.Default.SendTag("UserId", Globals.UserId.ToString());
                        Globals.PushToken = OneSignalSDK.Xamarin.OneSignal.Default.PushSubscriptionState.pushToken;
                        Classes.Helper.SendUserPushToken(Globals.PushToken);
                    }
                }

                //By Messaging Center
                MessagingCenter.Subscribe<string, NotifyBody>(this,
                    "PushReceived", (sender, notifyBody) =>
                    {
                        // The message payload is checked inside its own try so that a bad payload
                        // is reported with its fields and does not reach the constructor's catch.
                        try
                        {
                            // Only game updates and invitations trigger a refresh. Other
                            // notification types are ignored by this page.
                            if (notifyBody.NotifyBodyType == NotifyBodyEnum.GameUpdate || notifyBody.NotifyBodyType == NotifyBodyEnum.GameInvitation)
                            {
                                // Queued on the UI thread because Update changes controls through
                                // IsWorking.
                                Device.BeginInvokeOnMainThread(UpdateFromPush);
                            }
                        }
                        catch(Exception ex)
                        {
                            // The null-conditional reads keep the report from throwing again when
                            // the payload is null.
                            SharedHelper.TrackException(ex, new string[]
                            {
                                string.Format("Id: {0}", notifyBody?.Id),
                                $"Message: {notifyBody?.Message}",
                                $"NotifyBodyType: {(notifyBody != null ? notifyBody.NotifyBodyType.ToString() : null)}"
                            });
                        }
                    });


            }
            catch (Exception ex)
            {
                // A failure anywhere above is reported and swallowed, which can leave the page
                // partly set up, for example with no web client events attached.
                SharedHelper.TrackException(ex);
            }

		}
        /// <summary>
        /// Runs when the app resumes and reloads the whole list from the server on the UI thread.
        /// </summary>
        private void OnResume(object sender, EventArgs e)
        {
            try
            {
                Device.BeginInvokeOnMainThread(() =>
                   {
                       Update();
                   });
            }
            catch (Exception ex)
            {
                SharedHelper.TrackException(ex);
            }
        }

        /// <summary>
        /// Parameterless wrapper so that Update can be passed as the Action that
        /// BeginInvokeOnMainThread expects.
        /// </summary>
        void UpdateFromPush()
        {
            Update();
        }

        /// <summary>
        /// Loads the list from the server only when nothing is cached yet. On later appearances,
        /// such as coming back from a game, the cached Globals.MyGames is redrawn without a
        /// request.
        /// </summary>
        private void MyGames_Appearing(object sender, EventArgs e)
        {
            try
            {                
                if (Globals.MyGames != null)
                {
                    UpdateLayout();
                }
                else
                {
                    Update();
                }

                // On Android the ad control is hidden and shown again one second after appearing.
                // The wait runs on a pool thread so that the UI is not blocked, and the toggle
                // itself is queued back on the UI thread.
                if (Device.RuntimePlatform == Device.Android)
                {
                    System.Threading.Tasks.Task.Factory.StartNew(() =>
                    {
                        System.Threading.Thread.Sleep(1000);
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            AdControl.IsVisible = false;
                            AdControl.IsVisible = true;
                        });

                    });
                }

                // The 60-second polling timer is used only on UWP. It is started here and stopped
                // in Disappearing.
                if (Device.RuntimePlatform == Device.UWP)
                {
                    RunUpdateTimer(true);
                }

            }
            catch (Exception ex)
            {
                SharedHelper.TrackException(ex);
            }

        }
        /// <summary>
        /// Stops the UWP polling timer when the page is left, so no list requests are made while
        /// the page is hidden.
        /// </summary>
        private void MyGames_Disappearing(object sender, EventArgs e)
        {
            try
            {
                if (Device.RuntimePlatform == Device.UWP)
                {
                    RunUpdateTimer(false);
                }
            }
            catch (Exception ex)
            {
                SharedHelper.TrackException(ex);
            }
        }
        /// <summary>
        /// Starts or stops the UWP polling timer. A start while the timer is already allowed
        /// returns at once, so repeated Appearing events never stack timers. A stop only clears the
        /// flag, and the running timer ends on its next tick. A start after a stop bumps
        /// UpdateTimerNr and begins a new 60-second timer.
        /// </summary>
        private void RunUpdateTimer(bool runTimer)
        {
           
            if(AllowRunUpdateTimer && runTimer)
            {
                return;
            }

            AllowRunUpdateTimer = runTimer;

            if (!AllowRunUpdateTimer)
            {
                return;
            }

            // Captured by the closure below so that each timer can tell whether a newer timer has
            // replaced it.
            int timerNr = ++UpdateTimerNr;
            Device.StartTimer(TimeSpan.FromSeconds(60), () =>
           {
                try
                {
                    // A timer started later replaces this one.
                    if (timerNr != UpdateTimerNr) return false;
                    // A tick is skipped while a request is in flight, so polling never stacks a
                    // second list request on one already running. The timer keeps going.
                    if (AllowRunUpdateTimer && !IsWorking)
                    {
                        Update();
                    }


                    // Returning true repeats the timer after another 60 seconds, and returning
                    // false ends it.
                    return AllowRunUpdateTimer;
                }
                catch (Exception ex)
                {
                    SharedHelper.TrackException(ex, "Location: MyGames:RunUpdateTimer");
                    // Any exception ends this timer.
                    return false;
                }

           });

        }

        /// <summary>
        /// Stores orientation and the screen size in pixels for use elsewhere. Layout units are
        /// multiplied by ScreenDensity, so 360 by 640 units at density 3 becomes 1080 by 1920
        /// pixels. The card size is then recalculated from those values.
        /// </summary>
        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            Globals.IsOrientationPortrait = width < height;
            {
                Globals.ScreenWidth = (int)(width * Globals.ScreenDensity);
                Globals.ScreenHeight = (int)(height * Globals.ScreenDensity);
                Globals.CalculateCardSize();
            }
        }

        /// <summary>
        /// Routes each finished request by its url constant in e. For CheckConnection, sender holds
        /// the raw reply text, and for the other requests it holds the typed response object that
        /// PostDataEncrypted produced.
        /// </summary>
        private void WebApi_Completed(object sender, string e)
        {
            try
            {

                // The reply counts as a success when it contains "ok" in any letter case. Any
                // other text shows a connection error.
                if (e == UrlPokerSquares.CheckConnection)
                {
                    if (!((string)sender).ToLower().Contains("ok"))
                    {
                        DisplayAlert(StringResources.errorServerConnection, "", "OK");                        

                    }

                }
                else if (e == UrlPokerSquares.NewGameRequest)
                {
                    // The cast matches the PostDataEncrypted<DroMyGames> call that ShowNewMenu
                    // makes for this url.
                    DroMyGames responseObj = (DroMyGames)sender;
                    if (responseObj.Ok)
                    {
                        // The new-game reply carries the whole game list, so the cache is replaced
                        // and redrawn rather than having one game added to it.
                        Globals.MyGames = responseObj;
                        UpdateLayout();

                    }
                    else
                    {
                        DisplayAlert(StringResources.errorNewGame, responseObj.Message, "OK");
                    }


                }
                else if (e == UrlPokerSquares.MyGames || e == UrlPokerSquares.InviteBot)
                {
                    // This branch serves both the plain list refresh from Update and the bot
                    // invitation, because both replies carry the full list.
                    DroMyGames responseObj = (DroMyGames)sender;
                    if (responseObj.Ok)
                    {
                        Globals.MyGames = responseObj;
                        UpdateLayout();

                        // When Globals.GameUpdatedGameId holds an id, that game is opened right
                        // after the refresh. The id is cleared whether or not the game is found,
                        // so it opens a game at most once.
                        if(Globals.GameUpdatedGameId.HasValue)
                        {
                            DroMyGame game = Globals.MyGames.Games.Where(x => x.Id == Globals.GameUpdatedGameId.Value).FirstOrDefault();
                            Globals.GameUpdatedGameId = null;
                            if (game != null)
                            {                               
                                // The navigation is not awaited. The handler goes on and clears
                                // IsWorking while the game page is being pushed.
                                Navigation.PushAsync(new GamePage(game));
                            }
                        }                   


                    }
                    else
                    {
                        DisplayAlert(StringResources.errorMyGames, responseObj.Message, "OK");
                    }

                }
                else if (e == UrlPokerSquares.InvitationResponse)
                {
                    DroMyGames responseObj = (DroMyGames)sender;
                    if (responseObj.Ok)
                    {
                        // Accepting, declining and removing an invitation all reply with the full
                        // list, so the result is handled the same way as a refresh.
                        Globals.MyGames = responseObj;
                        UpdateLayout();
                    }
                    else
                    {
                        // The server message is shown with an empty title.
                        DisplayAlert("", responseObj.Message, "OK");
                    }
                }
                else if(e == UrlPokerSquares.MyGamesLastActivity)
                {
                    // A lightweight check that compares the newest cached activity with the
                    // server's latest activity. It reads Globals.MyGames.Games, so it needs a list
                    // to be loaded already.
                    DroMyGamesLastActivity responseObj = (DroMyGamesLastActivity)sender;

                    if(responseObj.Ok)
                    {
                        // Takes the newest LastActivity from the cached games. It is null when the
                        // cache holds no games.
                        DateTime? newestCachedActivity = Globals.MyGames.Games.OrderByDescending(x => x.LastActivity).FirstOrDefault()?.LastActivity;
                        DateTime? serverLastActivity = responseObj.LastActivity;

                        // The full list is reloaded only when the server reports newer activity,
                        // for example 10:05 on the server against 10:00 cached. If either side is
                        // null, the lifted comparison is false and nothing is reloaded.
                        if (newestCachedActivity < serverLastActivity)
                        {
                            Update();
                        }
                    }
                    
                }

            }
            catch(Exception ex)
            {
                SharedHelper.TrackException(ex);
            }

            // Runs after the try, so the busy state is cleared even when handling fails. The
            // last-activity check is left out because it never sets IsWorking, and if its branch
            // called Update, clearing here would hide the indicator of the list request it just
            // started.
            if(e != UrlPokerSquares.MyGamesLastActivity)
            {
                IsWorking = false;
            }
        }
        /// <summary>
        /// Failed requests are only reported to tracking. The user sees no alert, and the busy
        /// state is cleared at the end.
        /// </summary>
        private void WebApi_Failed(object sender, string e)
        {
            try
            {
                // Here sender is the error text. A cancellation, which OnBackButtonPressed can
                // cause, returns before the IsWorking clear, since the back button has already
                // cleared it.
                if (((string)sender) == "A task was canceled.")
                {
                    return;
                }

                // Connection, new-game and list failures are each tagged with their own error
                // text. Invitation-response failures are not reported, but they still clear
                // IsWorking below.
                if (e == UrlPokerSquares.CheckConnection)
                {
                    SharedHelper.TrackException("MyGames:WebApi_Failed", new string[] { "Error: " + StringResources.errorServerConnection, "Sender: " + sender });
                                        
                }
                else if (e == UrlPokerSquares.NewGameRequest)
                {
                    SharedHelper.TrackException("MyGames:WebApi_Failed", new string[] { "Error: " + StringResources.errorNewGame, "Sender: " + sender });
                }
                else if (e == UrlPokerSquares.MyGames || e == UrlPokerSquares.InviteBot)
                {
                    SharedHelper.TrackException("MyGames:WebApi_Failed", new string[] { "Error: " + StringResources.errorMyGames, "Sender: " + sender });
                }                
            }
            catch (Exception ex)
            {
                SharedHelper.TrackException(ex);
            }

            // Same rule as in WebApi_Completed: the last-activity check never owns the busy state,
            // so it does not clear it.
            if(e != UrlPokerSquares.MyGamesLastActivity)
            {
                IsWorking = false;
            }
        }
        /// <summary>
        /// Sets the header images, their tap actions and the section titles once, when the page is
        /// built. Section contents are filled later by UpdateLayout.
        /// </summary>
        private void InitLayout()
        {
            try
            {
                // Starts hidden. After this, the IsWorking setter controls its visibility.
                ActivityIndicator.IsVisible = false;

                //HEAD
                imgBackground.Source = ImageHelper.GetImage(@"Background.jpg");

                imgRefresh.Source = ImageHelper.GetImage(@"refresh.png");
                imgRefresh.GestureRecognizers.Add(new TapGestureRecognizer
                {
                    Command = new Command(o =>
                    {
                        // No IsWorking check is needed here because the IsWorking setter hides
                        // this icon while a request is running.
                        Update();
                    })
                });

                imgNew.Source = ImageHelper.GetImage(@"IconNew.png");
                imgNew.GestureRecognizers.Add(new TapGestureRecognizer
                {
                    Command = new Command(o =>
                    {
                        // The new-game icon is disabled while a request is in flight, so this tap
                        // cannot start a second request at the same time.
                        ShowNewMenu();
                    })
                });
                imgMenu.Source = ImageHelper.GetImage(@"menu.png");
                imgMenu.GestureRecognizers.Add(new TapGestureRecognizer
                {
                    Command = new Command(o =>
                    {
                        // The menu icon is also disabled while IsWorking is true.
                        ShowMenu();
                    })
                });

                lblApplicationName.Text = StringResources.ApplicationName;
                lblYourTurn.Text = StringResources.YourTurn;
                lblInvitations.Text = StringResources.Invitations;
                lblOpponentTurn.Text = StringResources.OpponentTurn;
                lblWaitingForOpponent.Text = StringResources.WaitingforOpponent;
                lblCompletedGames.Text = StringResources.CompletedGames;

            }
            catch (Exception ex)
            {
                SharedHelper.TrackException(ex);
            }



        }
        private void UpdateWebViewAd()
        {
        }

        /// <summary>
        /// Any navigation that leaves the ad address prefix is opened in the device's browser, and
        /// the web view is then pointed back to its ad page.
        /// </summary>
        void WebView_Navigated(object sender, WebNavigatedEventArgs e)
        {
            if (!e.Url.StartsWith("http://games.example/ads/"))
            {
                Device.OpenUri(new Uri(e.Url));

                //Back install new connection
                ((WebView)sender).Source = new UrlWebViewSource { Url = "http://games.example/ads/PokerSquaresResponsive.aspx" };
            }

        }

        /// <summary>
        /// Rebuilds all five sections from Globals.MyGames, which must already be loaded. Each
        /// section is cleared and refilled, newest activity first, and is hidden when it has no
        /// rows.
        /// </summary>
        private void UpdateLayout()
        {
            try
            {
                //Remove Starting Layout
                if(slStartingLayout != null)
                {
                    // Checks for the panel first, since it may already have been detached from the
                    // content.
                    if (slMainContent.Children.Contains(slStartingLayout))
                    {
                        slMainContent.Children.Remove(slStartingLayout);
                    }

                    // Cleared so that the next rebuild does not try to remove the panel again.
                    slStartingLayout = null;
                }



                //When user dont have any games
                if (!Globals.MyGames.Games.Any())
                {
                    // With no games at all, every section is hidden and only the welcome panel is
                    // shown.
                    slYourTurn.IsVisible = false;                    
                    slInvitations.IsVisible = false;
                    slOpponentTurn.IsVisible = false;
                    slWaitingForOpponent.IsVisible = false;
                    slCompletedGames.IsVisible = false;
                    // Adds a new welcome panel. The old one was removed above, so at most one
                    // panel is ever shown.
                    CreateStartingLayout();

                    return;                    
                }


                //YOUR TURN
                List<DroMyGame> gamesYourTurn = Globals.MyGames.Games
                    .Where(x => x.PlayerTurn == Player.You)
                    .Where(x => x.GameStatus == GameStatus.GameStarted || x.GameStatus == GameStatus.Playing)
                    .OrderByDescending(x => x.LastActivity).ToList();
                // Your turn means the turn is the local user's and the game has started or is
                // being played.
                slYourTurn.IsVisible = gamesYourTurn.Any();
                slYourTurnContent.Children.Clear();
                if (gamesYourTurn.Any())
                {
                    foreach(var game in gamesYourTurn)
                    {
                        // A white 2-unit line goes before every row except the first. For three
                        // games that makes row, line, row, line, row, which is five children.
                        if(slYourTurnContent.Children.Any())
                        {
                            slYourTurnContent.Children.Add(new BoxView { HorizontalOptions = LayoutOptions.Fill, Color = Color.White, HeightRequest=2 });
                        }

                        slYourTurnContent.Children.Add(CreateGameInfo(game));
                    }
                }


                //Opponent TURN
                List<DroMyGame> gamesOpponentTurn = Globals.MyGames.Games
                    .Where(x => x.PlayerTurn == Player.Opponent)
                    .Where(x => x.GameStatus == GameStatus.GameStarted || x.GameStatus == GameStatus.Playing)
                    .OrderByDescending(x => x.LastActivity).ToList();
                // Same filter as the Your turn section, but for games where the opponent is to
                // move.
                slOpponentTurn.IsVisible = gamesOpponentTurn.Any();
                slOpponentTurnContent.Children.Clear();
                if (gamesOpponentTurn.Any())
                {
                    foreach (var game in gamesOpponentTurn)
                    {
                        if (slOpponentTurnContent.Children.Any())
                        {
                            slOpponentTurnContent.Children.Add(new BoxView { HorizontalOptions = LayoutOptions.Fill, Color = Color.White, HeightRequest = 2 });
                        }

                        slOpponentTurnContent.Children.Add(CreateGameInfo(game));
                    }
                }

                //INVITATIONS
                List<DroMyGame> gamesInvitation = Globals.MyGames.Games
                    .Where(x => x.GameStatus == GameStatus.Invitations)
                    .OrderByDescending(x => x.LastActivity).ToList();
                // Invitations are matched on status alone, so both received and sent invitations
                // end up in this section.
                slInvitations.IsVisible = gamesInvitation.Any();
                slInvitationsContent.Children.Clear();
                if (gamesInvitation.Any())
                {
                    // Invitations are regrouped by PlayerTurn so received invitations (You)
                    // come before ones this user sent. The LastActivity order from the query is
                    // kept inside each group because OrderBy is a stable sort.
                    foreach (var game in gamesInvitation.OrderBy(x => x.PlayerTurn))
                    {
                        if (slInvitationsContent.Children.Any())
                        {
                            slInvitationsContent.Children.Add(new BoxView { HorizontalOptions = LayoutOptions.Fill, Color = Color.White, HeightRequest = 2 });
                        }

                        // Invitation rows have their own tap action, which responds to or removes
                        // the invitation instead of opening a game.
                        slInvitationsContent.Children.Add(CreateInvitationInfo(game));
                    }
                }

                //WAITING FOR OPPONENT
                List<DroMyGame> gamesWaitingFor = Globals.MyGames.Games
                    .Where(x => x.GameStatus == GameStatus.WaitingForOpponent)
                    .OrderByDescending(x => x.LastActivity).ToList();
                // Games still waiting for an opponent. Their rows have no tap action and no
                // opponent name line.
                slWaitingForOpponent.IsVisible = gamesWaitingFor.Any();
                slWaitingForOpponentContent.Children.Clear();
                if (gamesWaitingFor.Any())
                {
                    foreach (var game in gamesWaitingFor)
                    {
                        if (slWaitingForOpponentContent.Children.Any())
                        {
                            slWaitingForOpponentContent.Children.Add(new BoxView { HorizontalOptions = LayoutOptions.Fill, Color = Color.White, HeightRequest = 2 });
                        }

                        slWaitingForOpponentContent.Children.Add(CreateGameInfo(game));
                    }
                }

                //Completed games
                List<DroMyGame> gamesComplete = Globals.MyGames.Games.Where(x => x.LastActivity > Globals.Settings.RemoveCompletedGames)
                    .Where(x => x.GameStatus == GameStatus.Completed || x.GameStatus == GameStatus.PlayerResigned)
                    .OrderByDescending(x => x.LastActivity).ToList();
                // Finished and resigned games are listed only while their LastActivity is later
                // than the Settings.RemoveCompletedGames value, so older results drop out of this
                // section.
                slCompletedGames.IsVisible = gamesComplete.Any();
                slCompletedGamesContent.Children.Clear();
                if (gamesComplete.Any())
                {
                    foreach (var game in gamesComplete)
                    {
                        if (slCompletedGamesContent.Children.Any())
                        {
                            slCompletedGamesContent.Children.Add(new BoxView { HorizontalOptions = LayoutOptions.Fill, Color = Color.White, HeightRequest = 2 });
                        }

                        slCompletedGamesContent.Children.Add(CreateGameInfo(game));
                    }
                }

                if(Device.RuntimePlatform == Device.UWP)
                {
                    // Called only on UWP, after every rebuild.
                    UpdateWebViewAd();
                }

            }
            catch(Exception ex)
            {
                // A failure is reported and the sections stay as they were left partway through
                // the rebuild.
                SharedHelper.TrackException(ex);
            }


        }
        /// <summary>
        /// Builds the welcome panel for users without games: a heading, an intro text, three rows
        /// that each pair one header icon (refresh, new, menu) with a hint, a closing text and the
        /// app icon. It is added to slMainContent and tracked in slStartingLayout so that
        /// UpdateLayout can remove it.
        /// </summary>
        private void CreateStartingLayout()
        {
            slStartingLayout = new StackLayout
            {
                Orientation = StackOrientation.Vertical
                , VerticalOptions = LayoutOptions.Fill
                , HorizontalOptions = LayoutOptions.Fill
                , Margin = new Thickness(15, 0, 15, 0)
            };

            // ScreenHeight / ScreenDensity turns the stored pixel height back into layout units.
            // With 1920 pixels at density 3, the heading gets 640 / 10 = 64 above it and 640 / 15,
            // about 43, below it.
            slStartingLayout.Children.Add(new Label { Text = StringResources.Welcome
                , TextColor = Color.White
                , FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label))
                , FontAttributes = FontAttributes.Bold
                , HorizontalTextAlignment = TextAlignment.Center
                , Margin = new Thickness(15, Globals.ScreenHeight /Globals.ScreenDensity / 10, 15, Globals.ScreenHeight / Globals.ScreenDensity / 15)
            });

            slStartingLayout.Children.Add(new Label { Text = StringResources.WelcomeInfo
                , TextColor = Color.White
                , FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
                , FontAttributes = FontAttributes.Bold
                , HorizontalTextAlignment = TextAlignment.Start
                , Margin = new Thickness(15,0,15,0)
            });

            // Centered block that holds the three icon and hint rows.
            var layoutStart = new StackLayout
            {
                Orientation = StackOrientation.Vertical
                ,
                VerticalOptions = LayoutOptions.Start
                ,
                HorizontalOptions = LayoutOptions.Center
                ,
                Margin = new Thickness(15, 0, 15, 0)
            };
            slStartingLayout.Children.Add(layoutStart);


            var layoutRefresh = new StackLayout
            {
                Orientation = StackOrientation.Horizontal
                ,
                VerticalOptions = LayoutOptions.Start
                ,
                HorizontalOptions = LayoutOptions.Start
                ,
                Margin = new Thickness(15, 0, 15, 0)
            };
            layoutStart.Children.Add(layoutRefresh);

            // Uses the same image files as the header icons, so the hints show the icons the user
            // actually taps.
            layoutRefresh.Children.Add(new Image { Source = ImageHelper.GetImage("refresh.png"), Aspect = Aspect.AspectFit, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Start, Margin = new Thickness(5, 10, 0, 0) });
            layoutRefresh.Children.Add(new Label
            {
                Text = StringResources.WelcomeRefresh
                , TextColor = Color.White
                , FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
                , FontAttributes = FontAttributes.Bold
                , HorizontalTextAlignment = TextAlignment.Start
                , VerticalTextAlignment = TextAlignment.Center
                , Margin = new Thickness(10, 0, 0, 0)
            });

            var layoutNew = new StackLayout
            {
                Orientation = StackOrientation.Horizontal
                ,
                VerticalOptions = LayoutOptions.Start
                ,
                HorizontalOptions = LayoutOptions.Start
                ,
                Margin = new Thickness(15, 5, 15, 0)
            };
            layoutStart.Children.Add(layoutNew);

            layoutNew.Children.Add(new Image { Source = ImageHelper.GetImage("IconNew.png"), Aspect = Aspect.AspectFit, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Start, Margin = new Thickness(5, 10, 0, 0) });
            layoutNew.Children.Add(new Label
            {
                Text = StringResources.WelcomeNew
                ,
                TextColor = Color.White
                ,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
                ,
                FontAttributes = FontAttributes.Bold
                ,
                HorizontalTextAlignment = TextAlignment.Start
                ,
                VerticalTextAlignment = TextAlignment.Center
                ,
                Margin = new Thickness(10, 0, 0, 0)
            });

            var layoutMenu = new StackLayout
            {
                Orientation = StackOrientation.Horizontal
                ,
                VerticalOptions = LayoutOptions.Start
                ,
                HorizontalOptions = LayoutOptions.Start
                ,
                Margin = new Thickness(15, 5, 15, 0)
            };
            layoutStart.Children.Add(layoutMenu);

            layoutMenu.Children.Add(new Image { Source = ImageHelper.GetImage("menu.png"), Aspect = Aspect.AspectFit, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Start, Margin = new Thickness(5, 10, 0, 0) });
            layoutMenu.Children.Add(new Label
            {
                Text = StringResources.WelcomeMenu
                ,
                TextColor = Color.White
                ,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
                ,
                FontAttributes = FontAttributes.Bold
                ,
                HorizontalTextAlignment = TextAlignment.Start
                ,
                VerticalTextAlignment = TextAlignment.Center
                ,
                Margin = new Thickness(10, 0, 0, 0)
            });

            // The closing text and the app icon below it are each spaced one fifteenth of the
            // screen height from the block above.
            slStartingLayout.Children.Add(new Label
            {
                Text = StringResources.WelcomeEnd
                , TextColor = Color.White
                , FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
                , FontAttributes = FontAttributes.Bold
                , HorizontalTextAlignment = TextAlignment.Center
                , Margin = new Thickness(5, Globals.ScreenHeight / Globals.ScreenDensity / 15, 5, 0)
            });

            slStartingLayout.Children.Add(new Image { Source = ImageHelper.GetImage("Icon256.png"), Aspect = Aspect.AspectFit, HorizontalOptions = LayoutOptions.Center, Margin = new Thickness(5, Globals.ScreenHeight / Globals.ScreenDensity / 15, 5, 0) });



            // Added after the sections from the XAML, so the panel appears below the hidden
            // sections.
            slMainContent.Children.Add(slStartingLayout);


        }

        /// <summary>
        /// Builds one invitation row. Tapping it offers accept or decline when the invitation was
        /// received (PlayerTurn is You), otherwise it offers to remove the invitation this user
        /// sent.
        /// </summary>
        private StackLayout CreateInvitationInfo(DroMyGame game)
        {
            // Row layout: opponent picture on the left, event text in the middle, and hours and
            // game type stacked on the right.
            var slMainGame = new StackLayout
            {
                Orientation = StackOrientation.Horizontal
                    ,
                VerticalOptions = LayoutOptions.StartAndExpand
                    ,
                HorizontalOptions = LayoutOptions.Fill
                ,
            };

            // The game object is captured by the tap closure, so the row keeps acting on the
            // invitation it was built for until the next rebuild replaces it.
            slMainGame.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(o =>
                {
                    if (game.PlayerTurn == Player.You)
                    {
                        ShowMenuAcceptInvitation(game);
                    }
                    else
                    {
                        ShowMenuRemoveInvitation(game);
                    }
                })
            });


            // The picture comes from ImgBaseAddress followed by OpponentImage and is cached for
            // five days. A blank or missing name falls back to the bundled unknown-user image.
            var imgProfile = new Image { WidthRequest = 32, HeightRequest = 32, Aspect = Aspect.AspectFit };
            if (!string.IsNullOrWhiteSpace(game.OpponentImage))
            {
                imgProfile.Source = new UriImageSource { Uri = new Uri(Globals.ImgBaseAddress + game.OpponentImage), CachingEnabled = true, CacheValidity = new TimeSpan(5, 0, 0, 0) };
            }
            else
            {
                imgProfile.Source = ImageHelper.GetImage(@"UnknownUser.png");
            }
            slMainGame.Children.Add(imgProfile);


            var slMainGameContent = new StackLayout
            {
                Orientation = StackOrientation.Vertical
                    ,
                VerticalOptions = LayoutOptions.StartAndExpand
                    ,
                HorizontalOptions = LayoutOptions.StartAndExpand
                    ,
            };
            slMainGame.Children.Add(slMainGameContent);


            // Invitation rows show the server's LastEvent text as it is, unlike game rows, which
            // build their line through LastGameEvent.
            slMainGameContent.Children.Add(new Label
            {
                Text = game.LastEvent,
                TextColor = Color.White,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                FontAttributes = FontAttributes.Bold,
                HorizontalTextAlignment = TextAlignment.Start,
                HorizontalOptions = LayoutOptions.StartAndExpand
            });




            var slMainGameLastAndType = new StackLayout
            {
                Orientation = StackOrientation.Vertical
                    ,
                VerticalOptions = LayoutOptions.StartAndExpand
                    ,
                HorizontalOptions = LayoutOptions.End
                    ,
            };
            slMainGame.Children.Add(slMainGameLastAndType);
            // Hours since the last activity, shown with at most one decimal by the "0.#" format:
            // 12.46 shows as "12.5h" and 2.04 as "2h".
            slMainGameLastAndType.Children.Add(new Label
            {
                Text = $"{game.LastActivityHours:0.#}" + "h",
                TextColor = Color.White,
                BackgroundColor = Color.Blue,
                LineBreakMode = LineBreakMode.NoWrap,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                FontAttributes = FontAttributes.Bold,
                HorizontalTextAlignment = TextAlignment.Start,
                VerticalTextAlignment = TextAlignment.Start
                , VerticalOptions = LayoutOptions.Start
                , HorizontalOptions = LayoutOptions.End

            });

            // Any game type other than Classic is labelled as Battle.
            slMainGameLastAndType.Children.Add(new Label
            {
                Text = game.GameType == enumPokerSquaresGameType.Classic ? StringResources.GameTypeClassic : StringResources.GameTypeBattle,
                TextColor = Color.White,
                LineBreakMode = LineBreakMode.NoWrap,
                FontSize = Device.GetNamedSize(Globals.FontSizeGameInfo, typeof(Label)),
                FontAttributes = FontAttributes.Italic,
                HorizontalTextAlignment = TextAlignment.End,
                VerticalTextAlignment = TextAlignment.Start
                , VerticalOptions = LayoutOptions.End
                , HorizontalOptions = LayoutOptions.End

            });

            return slMainGame;

        }
        /// <summary>
        /// Builds one game row with the same three-column layout as an invitation row. It adds a
        /// name line and a computed status line, and it opens the game on tap unless the game is
        /// still waiting for an opponent.
        /// </summary>
        private StackLayout CreateGameInfo(DroMyGame game)
        {

            var slMainGame = new StackLayout
            {
                Orientation = StackOrientation.Horizontal
                , VerticalOptions = LayoutOptions.StartAndExpand
                , HorizontalOptions = LayoutOptions.Fill
                ,
            };
            // Waiting games get no tap action, so they cannot be opened from the list.
            if (game.GameStatus != GameStatus.WaitingForOpponent)
            {
                slMainGame.GestureRecognizers.Add(new TapGestureRecognizer
                {
                    Command = new Command(o =>
                    {
                        // Taps are ignored while a request is in flight.
                        if(!IsWorking)
                        {
                            Navigation.PushAsync(new GamePage(game));
                        }
                    })
                });
            }


            var imgProfile = new Image { WidthRequest=32, HeightRequest=32, Aspect= Aspect.AspectFit };
            if (!string.IsNullOrWhiteSpace(game.OpponentImage))
            {
                imgProfile.Source = new UriImageSource { Uri = new Uri(Globals.ImgBaseAddress + game.OpponentImage), CachingEnabled = true, CacheValidity = new TimeSpan(5, 0, 0, 0) };
            }
            else
            {
                imgProfile.Source = ImageHelper.GetImage(@"UnknownUser.png");
            }
            slMainGame.Children.Add(imgProfile);


            var slMainGameContent = new StackLayout
            {
                  Orientation = StackOrientation.Vertical
                  , VerticalOptions = LayoutOptions.StartAndExpand
                  , HorizontalOptions = LayoutOptions.StartAndExpand
            };
            slMainGame.Children.Add(slMainGameContent);            

            // Waiting games show only the status line, without the "game with" name line.
            if (game.GameStatus != GameStatus.WaitingForOpponent)
            {
                slMainGameContent.Children.Add(new Label
                {
                    Text = StringResources.GameWith + " " + game.OpponentUsername,
                    TextColor = Color.White,
                    FontSize = Device.GetNamedSize(Globals.FontSizeGameInfo, typeof(Label)),
                    FontAttributes = FontAttributes.Bold,
                    HorizontalTextAlignment = TextAlignment.Start,
                    HorizontalOptions = LayoutOptions.StartAndExpand
                });

            }
            // The status line depends on the game's status, turn and winner.
            slMainGameContent.Children.Add(new Label
            {
                Text = LastGameEvent(game),
                TextColor = Color.White,
                FontSize = Device.GetNamedSize(Globals.FontSizeGameInfo, typeof(Label)),
                FontAttributes = FontAttributes.None,
                HorizontalTextAlignment = TextAlignment.Start,
                HorizontalOptions = LayoutOptions.StartAndExpand
            });


            var slMainGameLastAndType = new StackLayout
            {
                Orientation = StackOrientation.Vertical
                , VerticalOptions = LayoutOptions.StartAndExpand
                , HorizontalOptions = LayoutOptions.End
            };
            slMainGame.Children.Add(slMainGameLastAndType);
            // Same hours label as on invitation rows, but in the game-info font size and aligned
            // to the end.
            slMainGameLastAndType.Children.Add(new Label
            {
                Text = $"{game.LastActivityHours:0.#}" +"h",
                TextColor = Color.White,
                BackgroundColor = Color.Blue,
                LineBreakMode = LineBreakMode.NoWrap,
                FontSize = Device.GetNamedSize(Globals.FontSizeGameInfo, typeof(Label)),
                FontAttributes = FontAttributes.Bold,
                HorizontalTextAlignment = TextAlignment.End,
                VerticalTextAlignment = TextAlignment.Start
                ,VerticalOptions = LayoutOptions.Start
                , HorizontalOptions= LayoutOptions.End

            });

            slMainGameLastAndType.Children.Add(new Label
            {
                Text = game.GameType == enumPokerSquaresGameType.Classic ? StringResources.GameTypeClassic : StringResources.GameTypeBattle,
                TextColor = Color.White,
                LineBreakMode = LineBreakMode.NoWrap,
                FontSize = Device.GetNamedSize(Globals.FontSizeGameInfo, typeof(Label)),
                FontAttributes = FontAttributes.Italic,
                HorizontalTextAlignment = TextAlignment.End,
                VerticalTextAlignment = TextAlignment.Start
                ,
                VerticalOptions = LayoutOptions.End
                ,
                HorizontalOptions = LayoutOptions.End
            }); 

            return slMainGame;

        }

        /// <summary>
        /// Builds the status line shown under each game. You means the local user throughout.
        /// </summary>
        private string LastGameEvent(DroMyGame game)
        {
            // Waiting and started games get fixed texts that do not depend on the turn.
            if(game.GameStatus == GameStatus.WaitingForOpponent)
            {
                return StringResources.WaitingforOpponent + "...";
            }
            else if (game.GameStatus == GameStatus.GameStarted)
            {
                return StringResources.GameStarted;
            }
            else if (game.GameStatus == GameStatus.Playing)
            {
                // When it is the local user's turn, the last event was the opponent's move, so the
                // opponent's name goes before LastEvent. Otherwise the event was the user's own
                // and gets the "You" prefix.
                if (game.PlayerTurn == Player.You)
                {
                    return game.OpponentUsername + " " + game.LastEvent;
                }
                else
                {
                    return StringResources.You + " " + game.LastEvent;
                }
            }
            else if (game.GameStatus == GameStatus.Completed)
            {
                // A completed game names its winner. A winner that is neither player is shown as a
                // draw.
                if (game.PlayerVinner == Player.You)
                {
                    return StringResources.You + " " + StringResources.Won.ToLower() + "!";
                }
                else if (game.PlayerVinner == Player.Opponent)
                {
                    return game.OpponentUsername + " " + StringResources.Won.ToLower() + "!";
                }
                else
                {
                    return StringResources.Draw.ToLower() + "!";
                }
            }
            else if (game.GameStatus == GameStatus.PlayerResigned)
            {
                // The loser is the one who resigned. When the local user is the winner, the
                // opponent resigned, and any other winner value means the local user resigned.
                if (game.PlayerVinner == Player.You)
                {
                    return game.OpponentUsername + " " + StringResources.Resigned.ToLower() + "!";
                }
                else
                {
                    return StringResources.You + " " + StringResources.Resigned.ToLower() + "!";
                }
            }

            // Any other status, such as Invitations, gets an empty line.
            return "";
        }

        /// <summary>
        /// Shows the main menu as an action sheet and opens the page or help link that was picked.
        /// A dismissed sheet matches no entry and does nothing.
        /// </summary>
        private async void ShowMenu()
        {
            try
            {
                List<string> menuItems = new List<string>();
                menuItems.Add(StringResources.MenuHelp);
                menuItems.Add(StringResources.MenuSettings);
                menuItems.Add(StringResources.Top10);
                menuItems.Add(StringResources.Statistics);


                // Two diagnostic entries are added only when the stored username matches one of
                // two fixed values, compared in lower case.
                if (Globals.Settings.Username.ToLower() == "devuser" || Globals.Settings.Username.ToLower() == "devuser@mail.example")
                {
                    menuItems.Add("Debug info");
                    menuItems.Add("Server stats");
                }

                // A cancel button is given only on iOS. Elsewhere null is passed and no cancel
                // entry is shown.
                string cancel = Device.RuntimePlatform == Device.iOS ? StringResources.MenuCancel : null;
                // The choice is matched against the same resource strings used to build the list,
                // so the entry texts and the checks below must stay the same.
                string action = await DisplayActionSheet(null, cancel, null, menuItems.ToArray());


                if (action == StringResources.MenuSettings)
                {
                    await Navigation.PushAsync(new SettingsPage());
                }
                else if (action == StringResources.MenuHelp)
                {
                    // Help opens in the device's browser instead of inside the app.
                    Device.OpenUri(new Uri("http://games.example/PokerSquares/Help.html"));
                }
                else if (action == "Debug info")
                {
                    await Navigation.PushAsync(new DebugInfo());
                }
                else if (action == "Server stats")
                {
                    await Navigation.PushAsync(new StatsPage());
                }
                else if (action == StringResources.Top10)
                {
                    await Navigation.PushAsync(new Top10Page());
                }
                else if (action == StringResources.Statistics)
                {
                    await Navigation.PushAsync(new MyStatsPage());
                }
            }
            catch (Exception ex)
            {
                SharedHelper.TrackException(ex);
            }
        }
        /// <summary>
        /// Two-step new-game flow: first the game type, then how to find an opponent. Dismissing
        /// the first sheet returns before the second one is shown.
        /// </summary>
        private async void ShowNewMenu()
        {
            try
            {
                // Default value only. The branches below either set the type or return.
                enumPokerSquaresGameType gametype = enumPokerSquaresGameType.Classic;

                List<string> menuItems = new List<string>();
                menuItems.Add(StringResources.GameTypeClassic);
                menuItems.Add(StringResources.GameTypeBattle);

                string cancel = Device.RuntimePlatform == Device.iOS ? StringResources.MenuCancel : null;
                string action = await DisplayActionSheet(StringResources.MenuSelectGameType, cancel, null, menuItems.ToArray());



                if (action == StringResources.GameTypeClassic)
                {
                    gametype = enumPokerSquaresGameType.Classic;
                }
                else if (action == StringResources.GameTypeBattle)
                {
                    gametype = enumPokerSquaresGameType.Battle;
                }
                else
                {
                    return;
                }

                // Blocks the UI thread for 700 ms between the two action sheets.
                System.Threading.Thread.Sleep(700);

                menuItems = new List<string>();
                menuItems.Add(StringResources.MenuRandomOpponent);
                menuItems.Add(StringResources.MenuSearchUser);
                menuItems.Add(StringResources.MenuInvitaionByEmail);
                menuItems.Add(StringResources.MenuPlayWithBot);

                cancel = Device.RuntimePlatform == Device.iOS ? StringResources.MenuCancel : null;
                action = await DisplayActionSheet(StringResources.MenuInvitation, cancel, null, menuItems.ToArray());



                if (action == StringResources.MenuRandomOpponent)
                {
                    // A random match is requested straight from the server. The reply goes to the
                    // NewGameRequest branch, which replaces the list and clears IsWorking.
                    IsWorking = true;
                    DtoNewGame requestObj = new DtoNewGame { UserId = Globals.UserId, GameType = gametype };
                    webApi.PostDataEncrypted<DroMyGames>(UrlPokerSquares.NewGameRequest, requestObj);
                }
                else if (action == StringResources.MenuSearchUser)
                {
                    // The invite pages receive the chosen game type. The list is refreshed only
                    // when this page appears again.
                    await Navigation.PushAsync(new InviteSearchPage(gametype));
                }
                else if (action == StringResources.MenuInvitaionByEmail)
                {
                    await Navigation.PushAsync(new InviteByEmailPage(gametype));                    
                }
                else if (action == StringResources.MenuPlayWithBot)
                {
                    IsWorking = true;
                    // The bot invitation always sends the criss-cross rule as its rules string.
                    // Its reply is handled together with the list refresh, so the bot game appears
                    // once the full list comes back.
                    DtoInviteUser requestObj = new DtoInviteUser { InviterId = Globals.UserId, GameRules=Rules.enableCrissCross.ToString(), GameType = gametype };
                    webApi.PostDataEncrypted<DroMyGames>(UrlPokerSquares.InviteBot, requestObj);
                }
            }
            catch (Exception ex)
            {
                SharedHelper.TrackException(ex);
            }            
        }

        /// <summary>
        /// Lets the user accept or decline a received invitation. Both choices post the same
        /// request and differ only in the Accept flag. IsWorking is not set here, but
        /// WebApi_Completed still clears it when the reply arrives.
        /// </summary>
        private async void ShowMenuAcceptInvitation(DroMyGame game)
        {
            try
            {
                List<string> menuItems = new List<string>();
                menuItems.Add(StringResources.InvitationAccept);
                menuItems.Add(StringResources.InvitationDecline);

                string cancel = Device.RuntimePlatform == Device.iOS ? StringResources.MenuCancel : null;
                string action = await DisplayActionSheet(StringResources.MenuInvitation, cancel, null, menuItems.ToArray());

                // Built before the choice is checked. If the sheet is dismissed, it is simply not
                // sent.
                DtoInvitationResponse requestObj = new DtoInvitationResponse { InvitationId = game.Id, UserId = Globals.UserId };


                if (action == StringResources.InvitationAccept)
                {
                    requestObj.Accept = true;
                    webApi.PostDataEncrypted<DroMyGames>(UrlPokerSquares.InvitationResponse, requestObj);
                }
                else if (action == StringResources.InvitationDecline)
                {
                    requestObj.Accept = false;
                    webApi.PostDataEncrypted<DroMyGames>(UrlPokerSquares.InvitationResponse, requestObj);
                }               

            }
            catch (Exception ex)
            {
                SharedHelper.TrackException(ex);
            }
        }

        /// <summary>
        /// Offers to withdraw an invitation this user sent. This reuses the invitation-response
        /// request with Accept set to false, and the reply updates the list like any other
        /// invitation response.
        /// </summary>
        private async void ShowMenuRemoveInvitation(DroMyGame game)
        {
            try
            {
                List<string> menuItems = new List<string>();
                menuItems.Add(StringResources.InvitationRemove);                

                string cancel = Device.RuntimePlatform == Device.iOS ? StringResources.MenuCancel : null;
                string action = await DisplayActionSheet(StringResources.MenuInvitation, cancel, null, menuItems.ToArray());


                if (action == StringResources.InvitationRemove)
                {
                    DtoInvitationResponse requestObj = new DtoInvitationResponse { InvitationId = game.Id, UserId = Globals.UserId, Accept = false };
                    webApi.PostDataEncrypted<DroMyGames>(UrlPokerSquares.InvitationResponse, requestObj);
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
                // The base result is ignored. This page always decides for itself what the back
                // button does.
                base.OnBackButtonPressed();
                // While a request is running, the back button cancels it and clears the busy state
                // instead of leaving the page. Returning true marks the back press as handled.
                if (IsWorking)
                {
                    IsWorking = false;
                    if(webApi.IsRunning)
                    {
                        webApi.CancelPendingRequests();
                    }
                    return true;
                }


                // With nothing to cancel, the back button closes the whole app through the
                // platform helper instead of navigating back.
                DependencyService.Get<ICrossOsHelper>().CloseApplication();

                return true;

            }
            catch (Exception ex)
            {
                SharedHelper.TrackException(ex);
                // Returns true even after an exception, so the default back handling never runs
                // from this page.
                return true;
            }


        }

        /// <summary>
        /// Requests the full game list. The reply arrives in the MyGames branch of
        /// WebApi_Completed. Update does not check IsWorking itself; the timer and the hidden
        /// refresh icon do that gating, while resume and push call it directly.
        /// </summary>
        private void Update()
        {
            IsWorking = true;

            DtoMyGames requestObj = new DtoMyGames { UserId = Globals.UserId };
            webApi.PostDataEncrypted<DroMyGames>(UrlPokerSquares.MyGames, requestObj);
        }

        /// <summary>
        /// The busy flag has no field of its own and is read from ActivityIndicator.IsRunning, so
        /// anything that changes the indicator also changes IsWorking.
        /// </summary>
        private bool IsWorking
        {
            get { return ActivityIndicator.IsRunning; }
            // Swaps the refresh icon with the spinning indicator, hiding the icon while working
            // and showing it otherwise. While working, the new-game and menu icons are disabled,
            // so their requests cannot overlap.
            set
            {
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
                imgNew.IsEnabled = !value;
                imgMenu.IsEnabled = !value;
            }
        }
    }
}
