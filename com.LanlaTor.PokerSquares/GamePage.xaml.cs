namespace com.LanlaTor.PokerSquares
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using com.LanlaTor.PokerSquares.Classes;
    using com.LanlaTor.PokerSquares.Shared.Classes;
    using com.LanlaTor.PokerSquares.Shared.DTO;
    using global::LanlaTor.AppShared.Classes;
    using OneSignalSDK.Xamarin;
    using OneSignalSDK.Xamarin.Core;
    using Xamarin.Essentials;
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;
    using Application = Xamarin.Forms.Application;
    using Color = Xamarin.Forms.Color;
    using Image = Xamarin.Forms.Image;

    /// <summary>
    ///     Game
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GamePage : ContentPage
    {
        /// <summary>
        ///     The web API
        /// </summary>
        private readonly WebApi webApi;

        /// <summary>
        ///     The cards posisiont dictionary
        /// </summary>
        private Dictionary<BoxView, string> dicSlots = new Dictionary<BoxView, string>();

        /// <summary>
        ///     The game
        /// </summary>
        private readonly DroMyGame game;

        /// <summary>
        ///     The game data
        /// </summary>
        private DroPokerSquaresGame gameData = null;

        /// <summary>
        ///     The last selected image
        /// </summary>
        private Image LastSelectedImg = null;

        /// <summary>
        ///     The last placed image
        /// </summary>
        private Image LastPlacedImg = null;

        /// <summary>
        ///     The selected next card information
        /// </summary>
        private SelectedNextCardInfo SelectedNextCardInfo = null;

        /// <summary>
        ///     The next card informations
        /// </summary>
        private List<SelectedNextCardInfo> NextCardInfos = null;

        /// <summary>
        ///     The show game layout
        /// </summary>
        private bool GameLayoutShowing = false;

        /// <summary>
        ///     The game layout was build in portrait mode
        /// </summary>
        private bool GameLayoutPortrait = true;

        /// <summary>
        ///     The game ended
        /// </summary>
        private bool gameEnded = true;

        /// <summary>
        ///     The sl top
        /// </summary>
        private StackLayout slTop;

        /// <summary>
        ///     The scroll view
        /// </summary>
        private ScrollView scrollView;

        /// <summary>
        /// The opponent grid 
        /// </summary>
        private Grid OpponentGrid;

        /// <summary>
        /// The grid Your
        /// </summary>
        private Grid YourGrid;

        /// <summary>
        /// The label player turn
        /// </summary>
        private Label lblPlayerTurn;

        /// <summary>
        /// The user input
        /// </summary>
        private bool UserInput = false;

        /// <summary>
        /// The label opponent score
        /// </summary>
        private Label lblOpponentScore;

        /// <summary>
        /// The label my score
        /// </summary>
        private Label lblMyScore;

        /// <summary>
        /// Armed in CardPosition_Tapped when the confirmed move fills the user's last empty slot
        /// while the opponent's table is already full. UpdateGameLayout reads it when a Completed
        /// reply arrives on the opponent's-turn path, and ShowReInviteMenu clears it, so the
        /// re-invite question appears at most once per arming.
        /// </summary>
        private bool ShowReinviteMenu = false;

        /// <summary>
        /// Whether the UWP polling timer should keep going. The timer callback returns this value,
        /// so setting it to false ends the timer at its next tick. RunUpdateTimer also reads it to
        /// avoid starting a second timer while one is running.
        /// </summary>
        private bool AllowRunUpdateTimer = false;

        /// <summary>
        /// Generation counter for polling timers. Each started timer captures the value after
        /// incrementing it, and it quits when the counter has moved on. Example: start (timer 1),
        /// stop, start again (timer 2); at its next tick timer 1 sees 1 != 2 and returns false, so
        /// only timer 2 keeps polling.
        /// </summary>
        private int UpdateTimerNr = 0;

        /// <summary>
        /// True from the first OnSizeAllocated of a burst until the 500 ms timer fires, so a burst
        /// of size changes during a rotation schedules a single rebuild instead of one per call.
        /// </summary>
        private bool OnSizeChangedTimerStarted = false;

        /// <summary>
        /// The vertical stack inside the portrait scroll view, holding both grids and their
        /// headers. It is assigned only by CreateGameLayoutPort, and OnScrollTablesYour scrolls to
        /// its end, where the user's grid sits.
        /// </summary>
        private StackLayout slContent;

        /// <summary>
        /// Backing field for IsWorking. Read it through the property elsewhere, because the setter
        /// also updates the spinner and the refresh icon.
        /// </summary>
        private bool m_IsWorking = false;

        /// <summary>
        /// Initializes a new instance of the <see cref="GamePage"/> class.
        /// </summary>
        /// <param name="game">The game.</param>
        public GamePage(DroMyGame game)
        {
            // Every setup step sits inside one try, so an exception part way through is reported
            // and the page is still created, with whatever was wired up before the failure.
            try
            {
                // Creates the XAML-named controls (background, ad banner, title, the icons, slMain
                // and the spinner) that every following line and the layout builders use, so it
                // has to come first.
                this.InitializeComponent();
                // remove Navigationbar
                NavigationPage.SetHasNavigationBar(this, false);
                // The background image is loaded through the shared ImageHelper by file name.
                imgBackground.Source = ImageHelper.GetImage("Background.jpg");

                // The banner ad control takes its unit id from the app-wide globals.
                AdControl.AdUnitId = Globals.AdMobBannerId;

                // Kept as the page's view of the game. UpdateGameLayout overwrites its scores,
                // turn and status from each server reply, and the turn and status then drive
                // polling, auto-scroll and the turn text.
                this.game = game;

                // One WebApi instance serves every request of this page. Each outcome comes back
                // through Completed or Failed, with the result (or an error message) as sender and
                // the request's URL key as the string argument.
                this.webApi = new WebApi(Globals.BaseAddress, Globals.WebApiPassword, Globals.Salt, Globals.Auth);
                // Completed handles GetGame, MakeMove, MyGamesLastActivity, ResignFromGame and
                // CheckConnection replies, and always clears IsWorking in its finally block.
                this.webApi.Completed += this.WebApi_Completed;
                // Failed clears IsWorking first, ignores cancellations, and otherwise shows an
                // alert and, for the game requests, leaves the page.
                this.webApi.Failed += this.WebApi_Failed;

                // The app-wide events outlive the page, so the handlers are removed on
                // disappearing and attached again, once, on appearing.
                Globals.App.OnResumeEvent -= OnResume;
                // Removing before adding keeps a single subscription even if the page's handlers
                // were already attached.
                Globals.App.OnResumeEvent += OnResume;
                Globals.App.OnSleepEvent -= OnSleep;
                Globals.App.OnSleepEvent += OnSleep;

                // Refresh and resign are hidden for games that are already ended or resigned.
                gameEnded = (game.GameStatus == GameStatus.Completed || game.GameStatus == GameStatus.PlayerResigned);

                // Set click event to back image
                imgBack.GestureRecognizers.Add(new TapGestureRecognizer()
                {
                    Command = new Command(() => { ImgBack_Tapped(null, null); })
                });



                // Set game titel
                lblGameTitle.Text = "Game with " + game?.OpponentUsername;

                // refresh image
                imgRefresh.Source = ImageHelper.GetImage("refresh.png");
                // Starts hidden for finished games; after that, the IsWorking setter shows or
                // hides it each time a request starts or ends.
                imgRefresh.IsVisible = !gameEnded;
                // The refresh icon forces a full rebuild from a fresh server copy of the game
                // rather than an in-place update.
                imgRefresh.GestureRecognizers.Add(new TapGestureRecognizer()
                {
                    Command = new Command(() =>
                    {
                        // Clearing gameData makes the next reply rebuild the whole layout instead
                        // of updating it.
                        gameData = null;
                        // Update posts GetGame; with gameData cleared, the reply takes the build
                        // path in UpdateGameLayout.
                        Update();
                        // Each manual refresh also asks the app to show an interstitial ad.
                        Globals.ShowInterstitialAds();
                    })
                });

                // zoom image
                imgZoom.Source = ImageHelper.GetImage("zoom.png");
                // The zoom icon is offered only in portrait. OnSizeChangedTimer sets this again
                // after every rotation.
                imgZoom.IsVisible = Globals.IsOrientationPortrait;
                // ChangeZoomTable enlarges the cards one step per tap and rebuilds the layout for
                // the current orientation.
                imgZoom.GestureRecognizers.Add(new TapGestureRecognizer()
                {
                    Command = new Command(() => { ChangeZoomTable(); })
                });

                // menu image
                imgMenu.Source = ImageHelper.GetImage("menu.png");
                // The menu offers a new-game invite and, for games still running, resigning.
                imgMenu.GestureRecognizers.Add(new TapGestureRecognizer()
                {
                    Command = new Command(() => { ShowMenu(); })
                });

                // Appearing reloads the game and attaches the notification and app-lifecycle
                // handlers; Disappearing detaches them.
                this.Appearing += this.GamePage_Appearing;
                this.Disappearing += GamePage_Disappearing;

                // Posts a message asking for an interstitial ad to be loaded, so that one is ready
                // when ShowInterstitialAds is called later.
                Xamarin.Forms.MessagingCenter.Send<string>("LoadInterstitialAds", "LoadInterstitialAds");

                // The subscription is keyed to this page instance. The handler compares the push's
                // Id with the game passed to the constructor and reloads only for that game.
                Xamarin.Forms.MessagingCenter.Subscribe<string, NotifyBody>(this, "PushReceived", (sender, notifyBody) =>
                {
                    try
                    {
                        // Other push types, such as invites, are ignored here.
                        if (notifyBody.NotifyBodyType == NotifyBodyEnum.GameUpdate)
                        {
                            // Only pushes for this game trigger a reload.
                            if (notifyBody.Id != null && notifyBody.Id == game.Id)
                            {
                                Update();
                                Globals.ShowInterstitialAds();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The push fields are attached to the report for diagnosis;
                        // null-conditional access keeps building the report from throwing when the
                        // body itself is null.
                        SharedHelper.TrackException(ex,
                            $"Id: {notifyBody?.Id}",
                            $"Message: {notifyBody?.Message}",
                            $"NotifyBodyType: {(notifyBody != null ? notifyBody.NotifyBodyType.ToString() : null)}");
                    }
                });

            }
            catch (Exception ex)
            {
                // A setup failure is only reported; the constructor does not rethrow.
                SharedHelper.TrackException(ex);
            }
        }

        /// <summary>
        /// Runs every time the page comes to the front, including when returning from a pushed
        /// page, so the game is reloaded on each return.
        /// </summary>
        private void GamePage_Appearing(object sender, EventArgs e)
        {
            try
            {
                // Loads the current game state; if a request is already running, Update drops this
                // call.
                Update();
                // Only UWP polls with a timer while the page is visible.
                if (Device.RuntimePlatform == Device.UWP)
                {
                    // Starting when a timer already runs is a no-op, so repeated appearances do
                    // not stack timers.
                    RunUpdateTimer(true);
                }
                // After a one-second delay the score label is hidden and shown again to force
                // Android to redraw it.
                if (Device.RuntimePlatform == Device.Android)
                {
                    // The wait runs on a pool thread and the label change is marshalled back with
                    // BeginInvokeOnMainThread, because controls may only be touched on the main
                    // thread.
                    Task.Factory.StartNew(() =>
                    {
                        Thread.Sleep(1000);

                        Device.BeginInvokeOnMainThread(() =>
                        {
                            // lblMyScore stays null until the first layout has been built, which
                            // can happen after this one-second wait if the GetGame reply is slow.
                            if (lblMyScore != null)
                            {
                                /// A rerender hack for @#¤%&!! Android
                                lblMyScore.IsVisible = false;
                                lblMyScore.IsVisible = true;
                            }
                        });
                    });
                }


                // Subscribed on appearing and removed on disappearing so the handler is only
                // attached while the page is visible.
                OneSignal.Default.NotificationWillShow += HandleNotificationReceived;
                // The lifecycle handlers removed on disappearing are attached again here; removing
                // first keeps one subscription, since the constructor already attached them once.
                Globals.App.OnResumeEvent -= OnResume;
                Globals.App.OnResumeEvent += OnResume;
                Globals.App.OnSleepEvent -= OnSleep;
                Globals.App.OnSleepEvent += OnSleep;
            }
            catch (Exception ex)
            {
                // Failures here are reported and the page keeps showing.
                SharedHelper.TrackException(ex);
            }
        }


        /// <summary>
        /// Returning null means no notification is shown while the page is open; the game refreshes
        /// through the PushReceived message instead.
        /// </summary>
        private Notification HandleNotificationReceived(Notification notification)
        {
            return null;
        }

        /// <summary>
        /// Runs whenever another page covers this one or it is popped, so polling and app-wide
        /// handlers only act while the game is visible.
        /// </summary>
        private void GamePage_Disappearing(object sender, EventArgs e)
        {
            try
            {
                if (Device.RuntimePlatform == Device.UWP)
                {
                    // Clearing the timer flag makes the running UWP timer return false at its next
                    // tick.
                    RunUpdateTimer(false);
                }

                // Once the handler is removed, notifications arriving while the page is hidden are
                // no longer suppressed by it.
                OneSignal.Default.NotificationWillShow -= HandleNotificationReceived;
                Globals.App.OnResumeEvent -= OnResume;
                Globals.App.OnSleepEvent -= OnSleep;
            }
            catch (Exception ex)
            {
                SharedHelper.TrackException(ex);
            }
        }

        /// <summary>
        /// Raised through the app's resume event while this page is subscribed.
        /// </summary>
        private void OnResume(object sender, EventArgs e)
        {
            try
            {
                // The layout is rebuilt on resume only if game data has already loaded, since
                // building it needs gameData.
                if (this.gameData != null)
                {
                    // The orientation may have changed while the app was in the background, so the
                    // builder is chosen from the current orientation flag.
                    if (Globals.IsOrientationPortrait)
                    {
                        CreateGameLayoutPort();
                    }
                    else
                    {
                        CreateGameLayoutLand();
                    }
                }

                // Fetches any moves made while the app was asleep; the reply updates the freshly
                // built layout in place, unless gameData has been cleared.
                Update();

                if (Device.RuntimePlatform == Device.UWP)
                {
                    // The UWP poll is restarted; if the timer was never stopped, RunUpdateTimer
                    // returns without starting another.
                    RunUpdateTimer(true);
                }
            }
            catch (Exception ex)
            {
                SharedHelper.TrackException(ex);
            }
        }

        /// <summary>
        /// Nothing is done on sleep; the handler exists so the subscription in the constructor and
        /// in Appearing has a target.
        /// </summary>
        private void OnSleep(object sender, EventArgs e)
        {

        }

        private void RunUpdateTimer(bool runTimer)
        {
            // Calling with true while the timer already runs does nothing, so only one 15-second
            // polling timer exists; calling with false makes the running timer stop on its next
            // tick.
            if (AllowRunUpdateTimer && runTimer)
            {
                return;
            }

            // Stores the request; with false the method ends here and the running timer stops
            // itself at its next tick by returning this flag.
            AllowRunUpdateTimer = runTimer;
            if (!AllowRunUpdateTimer)
            {
                return;
            }

            // Each new timer gets the next number and keeps it in its closure. Example:
            // UpdateTimerNr 3 becomes 4, and this timer polls only while UpdateTimerNr is still 4.
            int timerNr = ++UpdateTimerNr;
            // Device.StartTimer calls the callback on the UI thread every 15 seconds for as long
            // as it returns true.
            Device.StartTimer(TimeSpan.FromSeconds(15), () =>
            {
                try
                {
                    // A timer started later replaces this one.
                    if (timerNr != UpdateTimerNr) return false;
                    // Skipping while IsWorking avoids stacking a GetGame behind one still in
                    // flight; Update would drop it anyway.
                    if (AllowRunUpdateTimer && !IsWorking)
                    {
                        // Polling only happens while waiting for the opponent and no request is in
                        // flight.
                        if (game != null && game.PlayerTurn != Player.You)
                            Update();
                    }
                    // Returning the flag keeps the timer repeating until RunUpdateTimer(false)
                    // clears it.
                    return AllowRunUpdateTimer;
                }
                catch (Exception ex)
                {
                    // The location tag identifies the polling timer in the exception report.
                    SharedHelper.TrackException(ex, "Location: GamePage:RunUpdateTimer");
                    // Returning false ends this timer after an exception.
                    return false;
                }
            });
        }

        /// <summary>
        /// Xamarin calls this on each size change, including rotation and the first layout pass,
        /// sometimes several times in a row.
        /// </summary>
        protected override void OnSizeAllocated(double width, double height)
        {
            try
            {
                // The base implementation runs first so the page's own layout is updated before
                // the globals are recalculated.
                base.OnSizeAllocated(width, height);

                // Width and height arrive in device-independent units; multiplying by
                // ScreenDensity gives pixels. Example: a 360-unit-wide page at density 3 stores
                // 1080.
                Globals.ScreenWidth = width * Globals.ScreenDensity;
                Globals.ScreenHeight = height * Globals.ScreenDensity;

                // A square size counts as landscape, because only width strictly less than height
                // is portrait.
                Globals.IsOrientationPortrait = width < height;
                // Size changes are coalesced: the first starts a 500 ms one-shot timer and later
                // ones within that window only update the globals it reads.
                if (!this.OnSizeChangedTimerStarted)
                {
                    this.OnSizeChangedTimerStarted = true;
                    // The 500 ms delay lets a rotation's size changes settle before card sizes are
                    // recalculated and the layout is rebuilt.
                    Device.StartTimer(new TimeSpan(0, 0, 0, 0, 500), OnSizeChangedTimer);
                }
            }
            catch (Exception ex)
            {
                SharedHelper.TrackException(ex);
            }
        }

        /// <summary>
        /// One-shot timer callback scheduled by OnSizeAllocated; it reads the latest globals, not
        /// the size that started it.
        /// </summary>
        private bool OnSizeChangedTimer()
        {
            try
            {
                // The zoom icon follows the orientation, shown in portrait and hidden in
                // landscape.
                imgZoom.IsVisible = Globals.IsOrientationPortrait;

                // Card sizes are recalculated from the updated screen globals whether or not the
                // layout is rebuilt.
                Globals.CalculateCardSize();

                // The layout is rebuilt only when the orientation differs from the one it was
                // built for, since the two layouts place the grids differently.
                if (GameLayoutShowing && (GameLayoutPortrait != Globals.IsOrientationPortrait))
                {
                    // Card images are prepared again for the new card size before the grids that
                    // use them are built.
                    Globals.ImageHelper.PreparImages();
                    if (Globals.IsOrientationPortrait)
                    {
                        CreateGameLayoutPort();
                    }
                    else
                    {
                        CreateGameLayoutLand();
                    }
                }
                // The flag is cleared so the next size change can start a new timer.
                OnSizeChangedTimerStarted = false;
                // Returning false makes the timer run once.
                return false;
            }
            catch (Exception ex)
            {
                SharedHelper.TrackException(ex);
                // The started flag is not reset on this path.
                return false;
            }
        }

        /// <summary>
        /// Builds the landscape layout as one row of five columns: opponent table, divider, dealt
        /// cards with turn label, divider, user's table. The work is queued to the main thread
        /// because this method is called from server callbacks and timers.
        /// </summary>
        private void CreateGameLayoutLand()
        {
            try
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        // Recording the orientation the layout was built for lets
                        // OnSizeChangedTimer rebuild only when a rotation makes it wrong.
                        this.GameLayoutPortrait = Globals.IsOrientationPortrait;
                        this.GameLayoutShowing = true;

                        // The layout is hidden while it is rebuilt; OnShowTables shows it again
                        // 100 ms later.
                        slMain.IsVisible = false;
                        // Children are removed one at a time from the front until none are left.
                        while (slMain.Children.Any()) { slMain.Children.RemoveAt(0); }

                        // The outer grid fills the width and is centred vertically, with small
                        // margins around the two tables.
                        Grid table = new Grid()
                        {
                            HorizontalOptions = LayoutOptions.Fill,
                            VerticalOptions = LayoutOptions.CenterAndExpand,
                            Margin = new Thickness(10, 5, 10, 5)
                        };

                        // One star row, so the three sections share the same height.
                        table.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });

                        // The two outer star columns split the remaining width equally between the
                        // tables, while the three Auto columns shrink to the dividers and the
                        // dealt-card area.
                        table.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
                        table.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Auto) });
                        table.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Auto) });
                        table.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Auto) });
                        table.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });

                        // Header row above the opponent's grid with an optional avatar and the
                        // name with score.
                        StackLayout slOpponent = new StackLayout()
                        {
                            Orientation = StackOrientation.Horizontal,
                            HorizontalOptions = LayoutOptions.Center,
                            VerticalOptions = LayoutOptions.Center,
                            Margin = new Thickness(5, 0)
                        };


                        // The avatar is shown only when the game carries an image name. Its URI is
                        // ImgBaseAddress followed by that name, cached for five days.
                        if (!string.IsNullOrWhiteSpace(game.OpponentImage))
                        {
                            Image imgOpponent = new Image()
                            {
                                WidthRequest = 32,
                                HeightRequest = 32,
                                Aspect = Aspect.AspectFit,
                                Source = new UriImageSource()
                                {
                                    Uri = new Uri(Globals.ImgBaseAddress + this.game.OpponentImage),
                                    CachingEnabled = true,
                                    CacheValidity = new TimeSpan(5, 0, 0, 0)
                                }
                            };
                            slOpponent.Children.Add(imgOpponent);
                        }

                        // Text is the opponent's name, the lower-cased localized word for score,
                        // and the total, e.g. "name score: 42". UpdateGameLayout later rewrites it
                        // in the same format.
                        this.lblOpponentScore = new Label()
                        {
                            Text = game.OpponentUsername + " " + StringResources.Score.ToLower() + ": " + game.OpponentScore.ToString(),
                            TextColor = Color.White,
                            FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                            FontAttributes = FontAttributes.Bold,
                            Margin = new Thickness(5, 0, 0, 0)
                        };
                        slOpponent.Children.Add(lblOpponentScore);

                        StackLayout slOpponentTable = new StackLayout()
                        {
                            Orientation = StackOrientation.Vertical,
                            HorizontalOptions = LayoutOptions.Fill,
                            VerticalOptions = LayoutOptions.Fill
                        };

                        //Get Opponent table
                        OpponentGrid = CreateTableLayout(gameData, true, 0);
                        // Centring keeps the grid in the middle of its star column when the column
                        // is wider than the cards.
                        OpponentGrid.VerticalOptions = LayoutOptions.Center;
                        OpponentGrid.HorizontalOptions = LayoutOptions.Center;

                        slOpponentTable.Children.Add(slOpponent);
                        slOpponentTable.Children.Add(OpponentGrid);

                        // The opponent section goes into column 0 of row 0.
                        table.Children.Add(slOpponentTable, 0, 0);

                        // A 2-unit white bar in Auto column 1 separates the opponent's table from
                        // the dealt cards.
                        table.Children.Add(new BoxView() { HorizontalOptions = LayoutOptions.Fill, Color = Color.White, WidthRequest = 2 }, 1, 0);

                        // Vertical stack in the middle column: the dealt cards on top and the turn
                        // label below.
                        StackLayout slNextCard = new StackLayout()
                        {
                            Orientation = StackOrientation.Vertical,
                            VerticalOptions = LayoutOptions.Center,
                            HorizontalOptions = LayoutOptions.Center,
                            Margin = new Thickness(5, 0, 5, 0)
                        };

                        StackLayout slNextCardAndTurn = new StackLayout()
                        {
                            Orientation = StackOrientation.Horizontal,
                            VerticalOptions = LayoutOptions.Center,
                            HorizontalOptions = LayoutOptions.Center
                        };

                        // Rebuilt on every layout; for Classic games the landscape build leaves
                        // this list empty and keeps the single dealt card in SelectedNextCardInfo
                        // alone.
                        NextCardInfos = new List<SelectedNextCardInfo>();
                        // Single games show a face-down card next to the one dealt card;
                        // multi-card games show every dealt card, each tappable.
                        if (game.GameType == enumPokerSquaresGameType.Classic)
                        {
                            #region skinny

                            // A face-down card is drawn next to the dealt one as the deck; it has
                            // no tap handler.
                            Image imgSkinnyBackSingle = new Image()
                            {
                                Source = Globals.ImageHelper.GetBackCard(),
                                Aspect = Aspect.AspectFit,
                                WidthRequest = Globals.CardActualSize / Globals.ScreenDensity,
                                HorizontalOptions = LayoutOptions.Center,
                                VerticalOptions = LayoutOptions.Center
                            };
                            slNextCardAndTurn.Children.Add(imgSkinnyBackSingle);


                            // The dealt card uses the same width as the table cells,
                            // CardActualSize converted from pixels to units by ScreenDensity.
                            Image imgSkinnySingle = new Image()
                            {
                                Source = Globals.ImageHelper.GetCard(gameData.NextCard.Code),
                                Aspect = Aspect.AspectFit,
                                WidthRequest = Globals.CardActualSize / Globals.ScreenDensity,
                                HorizontalOptions = LayoutOptions.Center,
                                VerticalOptions = LayoutOptions.Center
                            };

                            // The single dealt card is preselected, so a Classic move needs no tap
                            // on it before the cell taps in CardPosition_Tapped.
                            SelectedNextCardInfo = new SelectedNextCardInfo() { Image = imgSkinnySingle, Card = gameData.NextCard };
                            // Tapping it later goes through NextCard_Tapped with this same info
                            // object.
                            imgSkinnySingle.GestureRecognizers.Add(new TapGestureRecognizer()
                            {
                                Command = new Command(NextCard_Tapped),
                                CommandParameter = SelectedNextCardInfo
                            });

                            slNextCardAndTurn.Children.Add(imgSkinnySingle);

                            #endregion
                        }
                        else
                        {
                            #region skinny

                            // One tappable image per dealt card. SelectedNextCardInfo is not set
                            // here (UpdateGameLayout clears it before building), so the user has
                            // to tap a card before CardPosition_Tapped will place anything.
                            foreach (com.LanlaTor.PokerSquares.Shared.Classes.Card card in gameData.NextCards)
                            {
                                Image imgSkinnyCard = new Image()
                                {
                                    Source = Globals.ImageHelper.GetCard(card.Code),
                                    Aspect = Aspect.AspectFit,
                                    WidthRequest = Globals.CardActualSize / Globals.ScreenDensity,
                                    Margin = new Thickness(5, 0, 0, 0)
                                };


                                // Each info pairs an image with its card, so the tap handler knows
                                // which card was chosen and which image to dim or shrink.
                                SelectedNextCardInfo nextCardInfo = new SelectedNextCardInfo() { Image = imgSkinnyCard, Card = card };

                                imgSkinnyCard.GestureRecognizers.Add(new TapGestureRecognizer()
                                {
                                    Command = new Command(NextCard_Tapped),
                                    CommandParameter = nextCardInfo
                                });

                                // Kept so NextCard_Tapped can reset all dealt cards and
                                // UpdateGameLayout can refill them by index.
                                NextCardInfos.Add(nextCardInfo);

                                slNextCardAndTurn.Children.Add(imgSkinnyCard);
                            }
                            #endregion


                        }

                        slNextCard.Children.Add(slNextCardAndTurn);

                        // The turn or result text comes from PlayerTurnString, which reads the
                        // reply's status and turn.
                        this.lblPlayerTurn = new Label()
                        {
                            Text = PlayerTurnString(gameData),
                            TextColor = Color.White,
                            FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                            FontAttributes = FontAttributes.Bold,
                            HorizontalOptions = LayoutOptions.Center,
                            Margin = new Thickness(0, 5)
                        };
                        slNextCard.Children.Add(lblPlayerTurn);

                        // The middle section goes into Auto column 2, between the two dividers.
                        table.Children.Add(slNextCard, 2, 0);

                        // Second 2-unit divider in column 3, between the dealt cards and the
                        // user's table.
                        table.Children.Add(new BoxView() { HorizontalOptions = LayoutOptions.Fill, Color = Color.White, WidthRequest = 2 }, 3, 0);

                        // Header above the user's grid with the optional avatar and "your score".
                        StackLayout slMyInfo = new StackLayout()
                        {
                            Orientation = StackOrientation.Horizontal,
                            VerticalOptions = LayoutOptions.Center,
                            HorizontalOptions = LayoutOptions.Center,
                            Margin = new Thickness(5, 0)
                        };

                        // Same avatar rule as for the opponent: shown only when an image name is
                        // present, cached for five days.
                        if (!string.IsNullOrWhiteSpace(game.MyImage))
                        {
                            Image imgMy = new Image()
                            {
                                WidthRequest = 32,
                                HeightRequest = 32,
                                Aspect = Aspect.AspectFit,
                                Source = new UriImageSource()
                                {
                                    Uri = new Uri(Globals.ImgBaseAddress + this.game.MyImage),
                                    CachingEnabled = true,
                                    CacheValidity = new TimeSpan(5, 0, 0, 0)
                                }
                            };
                            slMyInfo.Children.Add(imgMy);
                        }

                        // The user's score text, rewritten in the same format after each update.
                        this.lblMyScore = new Label()
                        {
                            Text = StringResources.YourScore + ": " + game.MyScore.ToString(),
                            TextColor = Color.White,
                            FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                            FontAttributes = FontAttributes.Bold,
                            HorizontalOptions = LayoutOptions.Start,
                            Margin = new Thickness(5, 0, 0, 0)
                        };
                        slMyInfo.Children.Add(this.lblMyScore);

                        // Stack holding the user's header and grid for the last column.
                        StackLayout slYour = new StackLayout()
                        {
                            Orientation = StackOrientation.Vertical,
                            HorizontalOptions = LayoutOptions.Fill,
                            VerticalOptions = LayoutOptions.Fill
                        };

                        //Get My table
                        YourGrid = CreateTableLayout(gameData, false, 0);
                        // Centring keeps the grid in the middle of its star column, matching the
                        // opponent side.
                        YourGrid.VerticalOptions = LayoutOptions.Center;
                        YourGrid.HorizontalOptions = LayoutOptions.Center;

                        slYour.Children.Add(slMyInfo);
                        slYour.Children.Add(YourGrid);

                        // The user's section goes into the right-hand star column 4.
                        table.Children.Add(slYour, 4, 0);


                        // The grid is added while slMain is still hidden, so the partly built
                        // layout is not drawn.
                        slMain.Children.Add(table);
                        slMain.IsVisible = true;
                        // OnShowTables runs once after 100 ms, making slMain visible and possibly
                        // scheduling the scroll to the user's grid.
                        Device.StartTimer(new TimeSpan(0, 0, 0, 0, 100), OnShowTables);

                    }
                    catch (Exception ex)
                    {
                        // A build failure inside the queued action is reported here; the outer
                        // catch only sees failures while queuing.
                        SharedHelper.TrackException(ex);
                    }
                });
            }
            catch (Exception ex)
            {
                SharedHelper.TrackException(ex);
            }
        }

        /// <summary>
        /// Builds the portrait layout as one scrolling column: opponent grid with column scores on
        /// top, opponent name and score, divider, dealt cards with turn label, divider, user's name
        /// and score, user grid. The work runs on the main thread because callers include server
        /// callbacks and timers.
        /// </summary>
        private void CreateGameLayoutPort()
        {
            try
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        // Recording the orientation lets OnSizeChangedTimer skip a rebuild unless
                        // a rotation makes this layout wrong.
                        this.GameLayoutPortrait = Globals.IsOrientationPortrait;
                        this.GameLayoutShowing = true;

                        while (slMain.Children.Any()) { slMain.Children.RemoveAt(0); }

                        // A new scroll view is made on each build and kept in the field, so the
                        // scroll helpers act on the current one.
                        scrollView = new ScrollView()
                        {
                            VerticalOptions = LayoutOptions.Fill,
                            HorizontalOptions = LayoutOptions.FillAndExpand
                        };
                        // The scroll view is the only child of slMain in portrait, so the grids
                        // scroll when they do not fit.
                        slMain.Children.Add(scrollView);

                        // Content of the scroll view; OnScrollTablesYour scrolls to its end, where
                        // the user's grid is.
                        slContent = new StackLayout()
                        {
                            Orientation = StackOrientation.Vertical,
                            VerticalOptions = LayoutOptions.Center,
                            HorizontalOptions = LayoutOptions.Fill
                        };

                        scrollView.Content = slContent;

                        //Opponent Score
                        StackLayout slOpponent = new StackLayout()
                        {
                            Orientation = StackOrientation.Horizontal,
                            VerticalOptions = LayoutOptions.Center,
                            HorizontalOptions = LayoutOptions.Center
                        };

                        // Avatar only when an image name is set; URI is ImgBaseAddress plus the
                        // name, cached five days.
                        if (!string.IsNullOrWhiteSpace(game.OpponentImage))
                        {
                            Image imgOpponent = new Image()
                            {
                                WidthRequest = 32,
                                HeightRequest = 32,
                                Aspect = Aspect.AspectFit,
                                Source = new UriImageSource()
                                {
                                    Uri = new Uri(Globals.ImgBaseAddress + this.game.OpponentImage),
                                    CachingEnabled = true,
                                    CacheValidity = new TimeSpan(5, 0, 0, 0)
                                }
                            };
                            slOpponent.Children.Add(imgOpponent);
                        }

                        // Portrait uses the medium font size where landscape uses small, since the
                        // column is wider.
                        this.lblOpponentScore = new Label()
                        {
                            Text = game.OpponentUsername + " " + StringResources.Score.ToLower() + ": " + game.OpponentScore.ToString(),
                            TextColor = Color.White,
                            FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                            FontAttributes = FontAttributes.Bold,
                            HorizontalTextAlignment = TextAlignment.Start,
                            HorizontalOptions = LayoutOptions.Fill,
                            Margin = new Thickness(5, 0, 5, 0)
                        };
                        slOpponent.Children.Add(this.lblOpponentScore);

                        // A horizontal, centred wrapper keeps the grid centred across the full
                        // width of the scroll content.
                        StackLayout slOpponentTableCentered = new StackLayout() { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.Center };

                        //Create opponents table
                        OpponentGrid = CreateTableLayout(gameData, true, 5);

                        // The opponent grid is placed above its name, with its column scores in
                        // the grid's top row.
                        slOpponentTableCentered.Children.Add(OpponentGrid);
                        slContent.Children.Add(slOpponentTableCentered);


                        // The opponent's name and score come after the grid, so they sit between
                        // the grid and the dealt cards.
                        slContent.Children.Add(slOpponent);
                        // A 2-unit white horizontal divider below the opponent's section.
                        slContent.Children.Add(new BoxView() { HorizontalOptions = LayoutOptions.Fill, Color = Color.White, HeightRequest = 2 });

                        //Next card and player turn
                        StackLayout slNextCardAndTurn = new StackLayout()
                        {
                            Orientation = StackOrientation.Horizontal,
                            HorizontalOptions = LayoutOptions.Start,
                            Margin = new Thickness(0, 1, 0, 1)
                        };

                        // One row holds the dealt cards and the turn label, left-aligned.
                        slContent.Children.Add(slNextCardAndTurn);

                        // Rebuilt on every layout; unlike the landscape build, the portrait
                        // Classic branch also adds its dealt card to this list.
                        NextCardInfos = new List<SelectedNextCardInfo>();
                        if (game.GameType == enumPokerSquaresGameType.Classic)
                        {
                            #region skinny
                            // Cards are rotated 90 degrees to lie sideways, and the negative
                            // vertical margins reclaim space the rotation leaves. The horizontal
                            // margin is 20 percent of CardSize in units; e.g. CardSize 100 at
                            // density 2 gives 10 units each side.
                            Image imgSkinnyBack = new Image()
                            {
                                Source = Globals.ImageHelper.GetBackCard(),
                                Rotation = 90,
                                Aspect = Aspect.AspectFit,
                                Margin = new Thickness(Globals.CardSize * 0.2 / Globals.ScreenDensity, -10, Globals.CardSize * 0.2 / Globals.ScreenDensity, -10),
                                WidthRequest = Globals.CardActualSize / Globals.ScreenDensity
                            };
                            slNextCardAndTurn.Children.Add(imgSkinnyBack);

                            // The dealt card gets the same rotation and margins as the deck image
                            // next to it.
                            Image imgSkinny = new Image()
                            {
                                Source = Globals.ImageHelper.GetCard(gameData.NextCard.Code),
                                Rotation = 90,
                                Aspect = Aspect.AspectFit,
                                Margin = new Thickness(Globals.CardSize * 0.2 / Globals.ScreenDensity, -10, Globals.CardSize * 0.2 / Globals.ScreenDensity, -10),
                                WidthRequest = Globals.CardActualSize / Globals.ScreenDensity
                            };

                            // Preselected so Classic moves need only the cell taps.
                            SelectedNextCardInfo = new SelectedNextCardInfo() { Image = imgSkinny, Card = gameData.NextCard };
                            imgSkinny.GestureRecognizers.Add(new TapGestureRecognizer()
                            {
                                Command = new Command(NextCard_Tapped),
                                CommandParameter = SelectedNextCardInfo
                            });

                            // Added so the Classic card is also found through the list.
                            NextCardInfos.Add(SelectedNextCardInfo);
                            slNextCardAndTurn.Children.Add(imgSkinny);

                            #endregion


                        }
                        else
                        {
                            #region skinny

                            // Battle games show each dealt card upright and tappable; no card is
                            // preselected, so the user has to pick one first.
                            foreach (com.LanlaTor.PokerSquares.Shared.Classes.Card card in gameData.NextCards)
                            {
                                Image imgSkinnyCard = new Image()
                                {
                                    Source = Globals.ImageHelper.GetCard(card.Code),
                                    Aspect = Aspect.AspectFit,
                                    Margin = new Thickness(5, 0, 0, 0),
                                    WidthRequest = Globals.CardActualSize / Globals.ScreenDensity
                                };

                                // Pairs the image with its card for NextCard_Tapped and for
                                // index-based refills in UpdateGameLayout.
                                SelectedNextCardInfo nextCardInfo = new SelectedNextCardInfo() { Image = imgSkinnyCard, Card = card };

                                imgSkinnyCard.GestureRecognizers.Add(new TapGestureRecognizer()
                                {
                                    Command = new Command(NextCard_Tapped),
                                    CommandParameter = nextCardInfo
                                });

                                NextCardInfos.Add(nextCardInfo);
                                slNextCardAndTurn.Children.Add(imgSkinnyCard);
                            }
                            #endregion
                        }

                        // The turn label sits right of the dealt cards, vertically centred against
                        // them.
                        this.lblPlayerTurn = new Label()
                        {
                            Text = PlayerTurnString(gameData),
                            TextColor = Color.White,
                            FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                            FontAttributes = FontAttributes.Bold,
                            HorizontalTextAlignment = TextAlignment.Start,
                            HorizontalOptions = LayoutOptions.Fill,
                            VerticalTextAlignment = TextAlignment.Center,
                            Margin = new Thickness(5, 0, 0, 0)
                        };
                        slNextCardAndTurn.Children.Add(this.lblPlayerTurn);


                        // Divider below the dealt-card row, above the user's section.
                        slContent.Children.Add(new BoxView() { HorizontalOptions = LayoutOptions.Fill, Color = Color.White, HeightRequest = 2 });

                        StackLayout slMyInfo = new StackLayout()
                        {
                            Orientation = StackOrientation.Horizontal,
                            VerticalOptions = LayoutOptions.Center,
                            HorizontalOptions = LayoutOptions.Center
                        };

                        // User's avatar only when an image name is set, same caching as above.
                        if (!string.IsNullOrWhiteSpace(game.MyImage))
                        {
                            Image imgMy = new Image()
                            {
                                WidthRequest = 32,
                                HeightRequest = 32,
                                Aspect = Aspect.AspectFit,
                                Source = new UriImageSource()
                                {
                                    Uri = new Uri(Globals.ImgBaseAddress + this.game.MyImage),
                                    CachingEnabled = true,
                                    CacheValidity = new TimeSpan(5, 0, 0, 0)
                                }
                            };
                            slMyInfo.Children.Add(imgMy);
                        }

                        // User's score label, rewritten after each update.
                        this.lblMyScore = new Label()
                        {
                            Text = StringResources.YourScore + ": " + game.MyScore.ToString(),
                            TextColor = Color.White,
                            FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                            FontAttributes = FontAttributes.Bold,
                            HorizontalTextAlignment = TextAlignment.Start,
                            HorizontalOptions = LayoutOptions.Fill,
                            Margin = new Thickness(5, 1, 0, 0)
                        };
                        slMyInfo.Children.Add(this.lblMyScore);

                        // The user's header comes before the grid, mirroring the opponent's
                        // section around the dealt cards.
                        slContent.Children.Add(slMyInfo);

                        // Centring wrapper for the user's grid.
                        StackLayout slYourTableCentered = new StackLayout()
                        {
                            Orientation = StackOrientation.Horizontal,
                            HorizontalOptions = LayoutOptions.Center
                        };

                        // The wrapper is added before the grid is built; the grid is attached to
                        // it right after.
                        slContent.Children.Add(slYourTableCentered);

                        // The user's grid has a 1-unit top margin and keeps its column scores in
                        // row 5 below the cards.
                        YourGrid = CreateTableLayout(gameData, false, 1);
                        slYourTableCentered.Children.Add(YourGrid);

                        // OnShowTables runs once after 100 ms and may schedule the scroll to the
                        // user's grid.
                        Device.StartTimer(new TimeSpan(0, 0, 0, 0, 100), OnShowTables);

                    }
                    catch (Exception ex)
                    {
                        // A build failure is reported; the previous children of slMain are already
                        // gone at this point.
                        SharedHelper.TrackException(ex);
                    }
                });
            }
            catch (Exception ex)
            {
                SharedHelper.TrackException(ex);
            }
        }

        /// <summary>
        /// Builds the top bar in code: back icon, title, spinner, refresh, zoom and menu icons,
        /// with the same tap actions the constructor wires. It assigns new controls to the imgBack,
        /// ActivityIndicator, imgRefresh, imgZoom and imgMenu fields, which the IsWorking setter
        /// and other handlers then use.
        /// </summary>
        private StackLayout CreateTopLayout()
        {
            // Recomputed from the game's current status, which UpdateGameLayout keeps in step with
            // the server.
            this.gameEnded = (this.game.GameStatus == GameStatus.Completed || this.game.GameStatus == GameStatus.PlayerResigned);

            //
            // StackLayout
            //
            slTop = new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.Fill,
                Margin = new Thickness(5, 0, 5, 0)
            };

            //
            // Back Image
            //
            this.imgBack = new Image()
            {
                Source = ImageHelper.GetImage("back.png"),
                WidthRequest = 32,
                HeightRequest = 32,
                Aspect = Aspect.AspectFit,
                HorizontalOptions = LayoutOptions.Start
            };
            slTop.Children.Add(imgBack);

            // Set click event to back image
            imgBack.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(() => { this.ImgBack_Tapped(null, null); })
            });
            slTop.Children.Add(imgBack);

            //
            // Game titel label
            //
            Label lblGame = new Label()
            {
                Text = "Game with " + game?.OpponentUsername,
                TextColor = Color.White,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.Center,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                FontAttributes = FontAttributes.Bold
            };
            slTop.Children.Add(lblGame);


            //
            // Activity indicator
            //
            ActivityIndicator = new ActivityIndicator()
            {
                Color = Color.White,
                HorizontalOptions = LayoutOptions.EndAndExpand,

            };
            // EndAndExpand pushes the spinner and the icons after it to the right end of the bar;
            // IsWorking shows and runs it.
            slTop.Children.Add(ActivityIndicator);

            //
            // Referesh image
            //
            imgRefresh = new Image()
            {
                Source = ImageHelper.GetImage("refresh.png"),
                WidthRequest = 32,
                HeightRequest = 32,
                Aspect = Aspect.AspectFit,
                HorizontalOptions = LayoutOptions.End,
                IsVisible = !gameEnded
            };
            // Hidden for finished games; IsWorking toggles it afterwards.
            slTop.Children.Add(imgRefresh);

            // Set click event to refresh image
            imgRefresh.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(() =>
                {
                    // Clearing gameData makes the next reply rebuild the whole layout.
                    this.gameData = null;
                    this.Update();
                    Globals.ShowInterstitialAds();
                })
            });

            //
            // Zoom image
            //
            imgZoom = new Image()
            {
                Source = ImageHelper.GetImage("zoom.png"),
                WidthRequest = 32,
                HeightRequest = 32,
                Aspect = Aspect.AspectFit,
                HorizontalOptions = LayoutOptions.End,
                IsVisible = Globals.IsOrientationPortrait
            };
            // Zoom is offered only in portrait, matching the constructor.
            slTop.Children.Add(imgZoom);

            // Set click event to zoom image
            imgZoom.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(() =>
                {
                    this.ChangeZoomTable();
                })
            });

            //
            // Action menu image
            //
            imgMenu = new Image()
            {
                Source = ImageHelper.GetImage("menu.png"),
                WidthRequest = 32,
                HeightRequest = 32,
                Aspect = Aspect.AspectFit,
                HorizontalOptions = LayoutOptions.End,
            };
            // The menu icon is visible regardless of the game's state; the menu itself leaves
            // resign out for ended games.
            slTop.Children.Add(imgMenu);

            // Set click event to action menu
            imgMenu.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(() =>
                {
                    this.ShowMenu();
                })
            });

            // The caller is expected to put the returned bar into the page.
            return slTop;
        }

        /// <summary>
        /// Leaves the game page from the back icon and from the hardware back button when nothing
        /// is running.
        /// </summary>
        private void ImgBack_Tapped(object sender, EventArgs e)
        {
            try
            {
                // Clears the cached game list held in Globals so it is not reused as is after this
                // game.
                Globals.MyGames = null;
                // Cleared so an orientation timer still pending does not rebuild this page's
                // layout after it is left.
                this.GameLayoutShowing = false;
                // Pending requests are cancelled before popping so their callbacks do not update a
                // page that is gone.
                this.webApi.CancelPendingRequests();
                // The pop is not awaited; the interstitial request follows at once.
                this.Navigation.PopAsync();
                Globals.ShowInterstitialAds();
            }
            catch (Exception ex)
            {
                SharedHelper.TrackException(ex);
            }
        }

        /// <summary>
        /// One-shot timer callback run 100 ms after a layout build.
        /// </summary>
        private bool OnShowTables()
        {
            try
            {
                // Makes the layout visible again; the landscape builder hid it while rebuilding.
                slMain.IsVisible = true;
                // The view scrolls to the user's grid only in portrait, where the grids are
                // stacked in a scroll view, and only on the user's turn.
                if (Globals.Settings.AutoScrollToPlayerTable && game.PlayerTurn == Player.You && Globals.IsOrientationPortrait)
                {
                    // The 2-second delay gives the scroll view time to measure its content before
                    // scrolling.
                    Device.StartTimer(new TimeSpan(0, 0, 0, 0, 2000), OnScrollTablesYour);
                }
                // Returning false runs the timer once.
                return false;
            }
            catch (Exception ex)
            {
                SharedHelper.TrackException(ex);
                return false;
            }
        }

        /// <summary>
        /// One-shot timer callback; scrolling to the end of slContent brings the user's grid, which
        /// is last in the portrait stack, into view.
        /// </summary>
        private bool OnScrollTablesYour()
        {
            try
            {
                // The null-conditional skips scrolling when no portrait layout has been built; the
                // animated scroll is not awaited.
                scrollView?.ScrollToAsync(slContent, ScrollToPosition.End, true);
                return false;
            }
            catch
            {
                // Scroll failures are ignored and the timer still ends.
                return false;
            }
        }

        /// <summary>
        /// One-shot timer callback used when the turn passes to the opponent; scrolling to the top
        /// shows the opponent's grid.
        /// </summary>
        private bool OnScrollTablesOpponent()
        {
            try
            {
                // Scrolls to offset 0,0 with animation, only when a scroll view exists.
                scrollView?.ScrollToAsync(0, 0, true);
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds the status line under the dealt cards from a server reply. Statuses outside the
        /// three handled groups give an empty string.
        /// </summary>
        private string PlayerTurnString(DroPokerSquaresGame gameData)
        {
            // GameStarted and Playing are the states in which a move is expected; PlayerResigned
            // names the player whose turn it was as the one who resigned.
            if (gameData.GameStatus == GameStatus.GameStarted || gameData.GameStatus == GameStatus.Playing)
            {
                if (gameData.PlayerTurn == Player.You)
                {
                    // The localized "your turn" text with an exclamation mark.
                    return StringResources.YourTurn + "!";
                }
                else
                {
                    // Makes the possessive by adding "s" unless the name already ends in s, so
                    // "Anna" becomes "Annas turn!".
                    return game.OpponentUsername + (game.OpponentUsername.ToLower().EndsWith("s") ? "" : "s") + " " + StringResources.Turn.ToLower() + "!";
                }
            }
            else if (gameData.GameStatus == GameStatus.Completed)
            {
                // The winner field picks the message; a value that is neither You nor Opponent is
                // shown as a draw.
                if (gameData.PlayerVinner == Player.You)
                {
                    return StringResources.You + " " + StringResources.Won.ToLower() + "!";
                }
                else if (gameData.PlayerVinner == Player.Opponent)
                {
                    return game.OpponentUsername + " " + StringResources.Won.ToLower() + "!";
                }
                else
                {
                    return StringResources.Draw + "!";
                }
            }
            else if (gameData.GameStatus == GameStatus.PlayerResigned)
            {
                // The resign text names the player whose turn the reply reports.
                if (gameData.PlayerTurn == Player.You)
                {
                    return StringResources.You + " " + StringResources.Resigned.ToLower() + "!";
                }
                else
                {
                    return game.OpponentUsername + " " + StringResources.Resigned.ToLower() + "!";
                }
            }

            // Statuses without a message leave the label empty.
            return "";
        }

        /// <summary>
        /// Builds a 6-by-6 grid for one player's table: five card columns plus a row-score column,
        /// and five card rows plus a column-score row, below the cards or above them for the
        /// opponent in portrait.
        /// </summary>
        private Grid CreateTableLayout(DroPokerSquaresGame gameData, bool opponentTable, int topMargin)
        {
            //
            // Table
            //
            PokerSquaresTable table = gameData.MyTable;

            // The same builder serves both players; the flag picks which table the reply's data
            // comes from.
            if (opponentTable)
            {
                table = gameData.OpponentTable;
            }

            // Spacing of 4 and 5 units separates the cards; StartAndExpand with Center keeps the
            // grid compact and centred in its parent.
            Grid tableLayout = new Grid()
            {
                ColumnSpacing = 4,
                RowSpacing = 5,
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.Center,
                Margin = new Thickness(0, topMargin, 0, 0)
            };


            // Six Auto rows: five card rows and one column-score row, sized to the cards and
            // labels.
            tableLayout.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Auto) });
            tableLayout.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Auto) });
            tableLayout.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Auto) });
            tableLayout.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Auto) });
            tableLayout.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Auto) });
            tableLayout.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Auto) });

            // Six Auto columns: five card columns and the row-score column.
            tableLayout.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Auto) });
            tableLayout.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Auto) });
            tableLayout.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Auto) });
            tableLayout.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Auto) });
            tableLayout.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Auto) });
            tableLayout.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Auto) });

            // Columns 0 to 4 hold cards and column 5 holds the row score.
            for (int row = 0; row < 5; row++)
            {
                // Columns 0 to 4 hold cards and column 5 holds the row score for the current row.
                for (int column = 0; column < 6; column++)
                {
                    int gridRow = row;
                    // In portrait the opponent's column scores take row 0, so its card rows and
                    // row scores move down one; the user's grid and both landscape grids keep
                    // cards in rows 0 to 4.
                    if (opponentTable && Globals.IsOrientationPortrait)
                    {
                        gridRow++;
                    }
                    if (column < 5)
                    {
                        // Set image for cards
                        com.LanlaTor.PokerSquares.Shared.Classes.Card card = table.GetAt(column, row);

                        // A null cell is an empty slot; it is drawn as a faded empty card and may
                        // accept taps.
                        if (card != null)
                        {
                            // Placed cards are drawn full size and opaque, all with the same width
                            // as the dealt-card images.
                            Image image = new Image()
                            {
                                Source = Globals.ImageHelper.GetCard(card.Code),
                                Aspect = Aspect.AspectFit,
                                HorizontalOptions = LayoutOptions.Center,
                                VerticalOptions = LayoutOptions.Center,
                                Scale = 1,
                                Opacity = 1,
                                WidthRequest = Globals.CardActualSize / Globals.ScreenDensity
                            };

                            // Only the most recent move of the player who just moved is marked:
                            // the opponent's last card while it is the user's turn, or the user's
                            // own last card while waiting. The server's LastPositionX is the
                            // column and LastPositionY the row.
                            if ((opponentTable && gameData.PlayerTurn == Player.You) || (!opponentTable && gameData.PlayerTurn != Player.You))
                            {
                                // The comparison uses the table row, not the shifted grid row,
                                // because LastPositionY is a table position.
                                if (gameData.LastPositionX == column && gameData.LastPositionY == row)
                                {
                                    // Shrinking to 0.85 marks the last placed card;
                                    // UpdateGameLayout resets the scale when the turn changes.
                                    image.Scale = 0.85;
                                    // Kept so UpdateGameLayout can reset this highlight when the
                                    // next move arrives.
                                    LastPlacedImg = image;

                                    if (!opponentTable && gameData.PlayerTurn != Player.You)
                                    {
                                        // While waiting, the user's own last card becomes
                                        // LastSelectedImg, so when the turn comes back
                                        // UpdateGameLayout resets its scale and clears the
                                        // reference.
                                        LastSelectedImg = image;
                                    }
                                }
                            }

                            tableLayout.Children.Add(image, column, gridRow);
                        }
                        else
                        {
                            // Empty slots are drawn at half opacity; a preview in
                            // CardPosition_Tapped puts a card image into one of these.
                            Image image = new Image()
                            {
                                Source = Globals.ImageHelper.GetEmptyCard(),
                                Aspect = Aspect.AspectFit,
                                HorizontalOptions = LayoutOptions.Center,
                                VerticalOptions = LayoutOptions.Center,
                                Opacity = 0.5,
                                WidthRequest = Globals.CardActualSize / Globals.ScreenDensity,
                            };


                            tableLayout.Children.Add(image, column, gridRow);

                            // Only empty cells in the user's own table accept taps, and only while
                            // a card is being placed.
                            if (!opponentTable && (gameData.GameStatus == GameStatus.GameStarted || gameData.GameStatus == GameStatus.Playing))
                            {
                                // The parameter packs the image with its column and grid row, read
                                // back as x and y in CardPosition_Tapped. For the user's grid the
                                // grid row equals the table row, e.g. the third column and fourth
                                // row pass {image, 2, 3}.
                                image.GestureRecognizers.Add(new TapGestureRecognizer() { Command = new Command(CardPosition_Tapped), CommandParameter = new object[] { image, column, gridRow } });
                            }
                        }
                    }
                    else if (column == 5)
                    {
                        // The row score label for this table row, in column 5 and at the same grid
                        // row as the cards.
                        Label lblScore = new Label()
                        {
                            Text = table.RowScores[row].ToString(),
                            TextColor = Color.White,
                            FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                            FontAttributes = FontAttributes.Italic,
                            HorizontalTextAlignment = TextAlignment.Start,
                            HorizontalOptions = LayoutOptions.Start,
                            VerticalTextAlignment = TextAlignment.Center,
                            Margin = new Thickness(5, 0, 5, 0)
                        };

                        tableLayout.Children.Add(lblScore, column, gridRow);
                    }
                }
            }

            // Despite its name, this holds the column-score row for both tables.
            int opponentScoreRow = 0;

            // Column scores go below the grid (row 5) for the user's table and for the opponent's
            // in landscape, and above it (row 0) for the opponent's in portrait, matching the row
            // shift applied to its cards.
            if (!opponentTable || (!Globals.IsOrientationPortrait && opponentTable))
            {
                // Row 5 is below the cards; for the opponent in portrait it stays 0, above the
                // shifted card rows.
                opponentScoreRow = 5;
            }

            // One column-score label per card column, 0 to 4.
            for (int i = 0; i < 5; i++)
            {
                Label lblScore = new Label()
                {
                    Text = table.ColumnScores[i].ToString(),
                    TextColor = Color.White,
                    FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                    FontAttributes = FontAttributes.Italic,
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Start
                };
                // UpdateGameLayout finds these labels again by column and row, so the rows chosen
                // here must match its lookups.
                tableLayout.Children.Add(lblScore, i, opponentScoreRow);
            }

            return tableLayout;
        }

        /// <summary>
        /// Handles taps on empty cells of the user's grid: the first tap previews the selected
        /// dealt card there and a second tap on the same cell sends the move.
        /// </summary>
        private void CardPosition_Tapped(object param)
        {
            try
            {
                // Nothing can be placed until a dealt card is selected; in multi-card games this
                // stays null until one is tapped.
                if (SelectedNextCardInfo?.Image == null)
                {
                    // Without a selected card there is nothing to preview or post, so the tap is
                    // ignored.
                    return;
                }

                // Unpacks the image, column and grid row that CreateTableLayout stored in the
                // command parameter.
                Image Img = (Image)((object[])param)[0];
                int x = (int)((object[])param)[1];
                int y = (int)((object[])param)[2];

                // Taps count only while input is enabled, no request is running and the last known
                // turn is the user's.
                if (!UserInput || IsWorking || gameData.PlayerTurn != Player.You)
                {
                    return;
                }

                // A second tap on the cell that already shows the tentative card confirms the
                // move; a tap on any other empty cell only moves the preview there.
                if (LastSelectedImg == Img)
                {
                    // IsWorking and UserInput are cleared before posting so further taps are
                    // ignored until the server answers and UpdateGameLayout re-enables input.
                    IsWorking = true;
                    // The tentative card is shown fully opaque, as placed, while the move is sent.
                    UserInput = false;
                    LastSelectedImg.Opacity = 1;

                    // When the opponent's table is full and this placement fills the user's last
                    // empty slot, the game will end with this move, so the re-invite prompt is
                    // armed for when the reply arrives.
                    if (gameData.OpponentTable.TableFull)
                    {
                        // Exactly one null slot left means this placement fills the user's table;
                        // with the opponent's already full, the move ends the game.
                        if (gameData.MyTable.Table.Count(c => c == null) == 1)
                        {
                            ShowReinviteMenu = true;
                        }
                    }

                    // The move names the game, the column as PosX, the row as PosY and the
                    // selected card's code.
                    DtoPokerSquaresMove dto = new DtoPokerSquaresMove() { UserId = Globals.UserId, GameId = game.Id, PosX = x, PosY = y, CardCode = SelectedNextCardInfo.Card.Code };

                    // The reply comes back to WebApi_Completed under the MakeMove key and goes to
                    // UpdateGameLayout.
                    webApi.PostDataEncrypted<DroPokerSquaresGame>(UrlPokerSquares.MakeMove, dto);
                }
                else
                {
                    // The previous preview cell is reset to an empty slot; on the first preview
                    // there is none, so the dealt card's own image is dimmed to show it has been
                    // taken.
                    if (LastSelectedImg != null)
                    {
                        // The earlier preview cell goes back to an empty card at normal scale; its
                        // opacity is already 0.5 from the preview.
                        LastSelectedImg.Source = Globals.ImageHelper.GetEmptyCard();
                        LastSelectedImg.Scale = 1;
                    }
                    else
                    {
                        // The dealt card's image is shown as an empty faded card while its card is
                        // previewed on the grid.
                        this.SelectedNextCardInfo.Image.Source = Globals.ImageHelper.GetEmptyCard();
                        this.SelectedNextCardInfo.Image.Opacity = 0.5;
                    }


                    // The preview shows the selected card shrunk to 0.85 and at half opacity,
                    // marking it as not yet confirmed.
                    Img.Source = Globals.ImageHelper.GetCard(this.SelectedNextCardInfo.Card.Code);
                    Img.Scale = 0.85;
                    Img.Opacity = 0.5;
                    // Remembering the cell makes the next tap on it the confirmation.
                    LastSelectedImg = Img;
                }

            }
            catch (Exception ex)
            {
                SharedHelper.TrackException(ex);
            }
        }

        /// <summary>
        /// Handles taps on a dealt card: it selects that card and, if a preview is on the grid,
        /// takes the preview back.
        /// </summary>
        private void NextCard_Tapped(object param)
        {
            try
            {
                // The selection changes on any tap, even when it is not the user's turn or a
                // request is running.
                this.SelectedNextCardInfo = (SelectedNextCardInfo)param;

                // In multi-card games every dealt card is reset to normal and only the tapped one
                // is shrunk to mark the selection.
                if (game.GameType == enumPokerSquaresGameType.Battle)
                {
                    // Every dealt card gets its face back at full size and opacity, undoing an
                    // earlier selection or a dimmed preview source.
                    foreach (SelectedNextCardInfo nextCardInfo in NextCardInfos)
                    {
                        nextCardInfo.Image.Source = Globals.ImageHelper.GetCard(nextCardInfo.Card.Code);
                        nextCardInfo.Image.Scale = 1;
                        nextCardInfo.Image.Opacity = 1;
                    }

                    // The chosen card is marked by shrinking it to 0.85.
                    this.SelectedNextCardInfo.Image.Scale = 0.85;
                }

                // Tapping a dealt card while a preview is on the grid takes the preview back: the
                // cell returns to empty and the card is shown as available again.
                if (LastSelectedImg != null && UserInput && !IsWorking && (gameData.PlayerTurn == Player.You))
                {
                    // The preview cell is emptied and forgotten, so the next cell tap starts a new
                    // preview.
                    LastSelectedImg.Source = Globals.ImageHelper.GetEmptyCard();
                    LastSelectedImg.Scale = 1;
                    LastSelectedImg = null;

                    // The dealt card shows its face again at full opacity, as it is no longer on
                    // the grid.
                    this.SelectedNextCardInfo.Image.Source = Globals.ImageHelper.GetCard(this.SelectedNextCardInfo.Card.Code);
                    this.SelectedNextCardInfo.Image.Opacity = 1;
                }
            }
            catch (Exception ex)
            {
                SharedHelper.TrackException(ex);
                // Failures are reported and the tap has no further effect.
                return;
            }
        }

        /// <summary>
        /// Handles the hardware back button. Returning true tells Xamarin the press was handled, so
        /// the page leaves only through ImgBack_Tapped.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            try
            {
                // The base result is ignored; this method decides the return value itself.
                base.OnBackButtonPressed();

                // While a request is running the first back press cancels it and keeps the page;
                // only a press when idle leaves the page.
                if (this.IsWorking)
                {
                    // Clears the busy flag straight away so the spinner is hidden and later
                    // actions are allowed.
                    this.IsWorking = false;
                    if (this.webApi.IsRunning)
                    {
                        // Cancelled requests come back through WebApi_Failed with a cancel
                        // message, which that handler ignores.
                        this.webApi.CancelPendingRequests();
                    }

                    return true;
                }
                else
                {
                    // With nothing running, back behaves like the back icon: pending requests are
                    // cancelled and the page is popped.
                    this.ImgBack_Tapped(null, null);
                }
                return true;
            }
            catch (Exception ex)
            {
                SharedHelper.TrackException(ex);
                return true;
            }
        }

        /// <summary>
        /// Receives every successful reply; sender holds the typed result (or the raw text for
        /// CheckConnection) and e holds the request key. The finally clears IsWorking for every
        /// key, including InviteUser, which has no branch here.
        /// </summary>
        private async void WebApi_Completed(object sender, string e)
        {
            try
            {
                if (e == UrlPokerSquares.CheckConnection)
                {
                    // The connection check passes when the reply text contains "ok" in any letter
                    // case.
                    if (!((string)sender).ToLower().Contains("ok"))
                    {
                        DisplayAlertUi(StringResources.errorServerConnection, "", "OK");
                    }
                }
                else if (e == UrlPokerSquares.GetGame)
                {
                    DroPokerSquaresGame data = (DroPokerSquaresGame)sender;

                    // A reply with Ok false carries a server message shown in the alert.
                    if (data.Ok)
                    {
                        // Builds the layout on the first reply, or updates it in place when the
                        // turn changed.
                        this.UpdateGameLayout(data);

                        // The placing tip appears once, on the first reply of a game in the
                        // Playing state; the saved setting stops it from showing again.
                        if (!Globals.Settings.HowToPlaceCardShown && data.GameStatus == GameStatus.Playing)
                        {
                            DisplayAlertUi(StringResources.HowToPlay, StringResources.HowToPlaceCardInfo, StringResources.Ok);

                            Globals.Settings.HowToPlaceCardShown = true;
                            Globals.Settings.Save();
                        }
                    }
                    else
                    {
                        // A failed load leaves the page after the alert has been queued, since the
                        // game cannot be shown.
                        DisplayAlertUi(StringResources.errorGetGame, data.Message, "OK");
                        await this.Navigation.PopAsync();
                    }
                }
                else if (e == UrlPokerSquares.MakeMove)
                {
                    DroPokerSquaresGame data = (DroPokerSquaresGame)sender;

                    if (data.Ok)
                    {
                        // The move reply carries the updated game; UpdateGameLayout passes the
                        // turn to the opponent or ends the game.
                        this.UpdateGameLayout(data);
                    }
                    else
                    {
                        // A rejected move shows the server message and leaves the page.
                        DisplayAlertUi(StringResources.errorMakeMove, data.Message, "OK");
                        await this.Navigation.PopAsync();
                    }
                }
                else if (e == UrlPokerSquares.MyGamesLastActivity)
                {
                    // Compares the server's last activity with the newest local game so that a
                    // change made elsewhere triggers a reload.
                    DroMyGamesLastActivity data = (DroMyGamesLastActivity)sender;

                    if (data.Ok)
                    {
                        // Reloads only when the server reports newer activity than the newest
                        // locally known game and newer than the last activity that already
                        // triggered a reload, so each activity causes one reload.
                        if (Globals.MyGames.Games.OrderByDescending(x => x.LastActivity).FirstOrDefault()?.LastActivity < data.LastActivity)
                        {
                            // With lifted nullable comparisons, a null on either side makes these
                            // checks false, so no reload happens when there are no local games or
                            // no server time. Example: newest local 5, server 8, last triggered 6:
                            // reload and store 8; a repeat report of 8 then fails this check.
                            if (data.LastActivity > Globals.LastTimerTriggeredNotify)
                            {
                                if (data.LastActivity != null)
                                {
                                    Globals.LastTimerTriggeredNotify = (DateTime)data.LastActivity;
                                }
                                // The reload runs only if no other request is in flight.
                                Update();
                                Globals.ShowInterstitialAds();
                            }
                        }
                    }
                }
                else if (e == UrlPokerSquares.ResignFromGame)
                {
                    // The resign reply is a plain response; on success the page is left and the
                    // cached game list is cleared.
                    DroResponse data = (DroResponse)sender;
                    if (data.Ok)
                    {

                        // The alert is queued on the main thread and does not wait to be
                        // dismissed.
                        DisplayAlertUi(StringResources.ResignedFromGame, data.Message, "OK");
                        Globals.MyGames = null;
                        // Popping is queued on the main thread because this handler may run off
                        // it.
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            this.Navigation.PopAsync();
                        });
                    }
                    else
                    {
                        // A failed resign shows the message and keeps the page.
                        DisplayAlertUi(StringResources.errorResignedFailed, data.Message, "OK");
                    }
                }
            }
            catch (Exception ex)
            {
                SharedHelper.TrackException(ex);
            }
            finally
            {
                // Releases the busy flag even if handling threw.
                this.IsWorking = false;
            }
        }

        /// <summary>
        /// Receives failed requests with the error message as sender and the request key as e.
        /// </summary>
        private void WebApi_Failed(object sender, string e)
        {
            // Cleared before any other step so a failed request never leaves the page busy.
            this.IsWorking = false;
            try
            {
                // Cancelled requests and closed sockets come from leaving the page or the back
                // button and are ignored without an alert.
                if (((string)sender) == "A task was canceled.")
                {
                    // "A task was canceled." is the .NET message for a cancelled task, as produced
                    // by CancelPendingRequests.
                    return;
                }

                if (((string)sender) == "Socket closed")
                {
                    return;
                }

                // Other failures alert according to which request failed; keys without a branch,
                // such as InviteUser and MyGamesLastActivity, fail silently.
                if (e == UrlPokerSquares.CheckConnection)
                {
                    DisplayAlertUi(StringResources.errorServerConnection, "", "OK");
                }
                else if (e == UrlPokerSquares.GetGame)
                {
                    // The raw error message is shown, and the page is left because the game cannot
                    // be loaded.
                    DisplayAlertUi(StringResources.errorGetGame, (string)sender, "OK");
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        this.Navigation.PopAsync();
                    });
                }
                else if (e == UrlPokerSquares.MakeMove)
                {
                    // A failed move leaves the page; reopening the game loads the server's state.
                    DisplayAlertUi(StringResources.errorMakeMove, (string)sender, "OK");
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        this.Navigation.PopAsync();
                    });
                }
                else if (e == UrlPokerSquares.ResignFromGame)
                {
                    // A failed resign request is shown with its message and the page is left.
                    DisplayAlertUi(StringResources.errorResignedFailed, (string)sender, "OK");
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        this.Navigation.PopAsync();
                    });
                }

            }
            catch (Exception ex)
            {
                // Errors while reporting a failure are only tracked.
                SharedHelper.TrackException(ex);
            }
        }

        /// <summary>
        /// Queues an alert on the main thread and returns at once, so callers can show it from web
        /// callbacks; the caller does not wait for the user to dismiss it.
        /// </summary>
        private void DisplayAlertUi(string title, string message, string cancel)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                this.DisplayAlert(title, message, cancel);
            });
        }

        /// <summary>
        /// Requests the game from the server; the reply is handled in WebApi_Completed or
        /// WebApi_Failed, which clear IsWorking.
        /// </summary>
        private void Update()
        {
            try
            {
                // Only one request at a time: while a request is in flight refresh requests are
                // dropped, and the busy flag is released by the completion or failure handlers.
                if (IsWorking)
                {
                    return;
                }
                // Set before the background task starts, so a second call right after this one is
                // dropped.
                this.IsWorking = true;

                // The request is started on a background task so the post does not run on the UI
                // thread.
                Task.Factory.StartNew(() =>
                {
                    // The request names the signed-in user and this game; the reply comes back
                    // under the GetGame key.
                    DtoGetGame dto = new DtoGetGame() { UserId = Globals.UserId, GameId = game.Id };
                    this.webApi.PostDataEncrypted<DroPokerSquaresGame>(UrlPokerSquares.GetGame, dto);
                });
            }
            catch (Exception ex)
            {
                SharedHelper.TrackException(ex);
            }
        }

        /// <summary>
        /// Applies a server reply to the page. With no gameData it builds the full layout;
        /// otherwise it updates the dealt cards, the opponent's newest card, the scores and the
        /// turn label, on the main thread.
        /// </summary>
        private void UpdateGameLayout(DroPokerSquaresGame gameUpdate)
        {
            try
            {
                if (gameUpdate == null)
                {
                    // A null reply is turned into an exception so it is reported by the outer
                    // catch.
                    throw new Exception("gameUpdate was null");
                }

                // The first reply after a refresh or open builds the whole layout; later replies
                // update the existing controls in place.
                if (this.gameData == null)
                {
                    try
                    {
                        // Stored first, because the layout builders read gameData.
                        this.gameData = gameUpdate;

                        // Scores are computed from the reply's tables on the client.
                        this.game.OpponentScore = gameData.OpponentTable.Score();
                        this.game.MyScore = gameData.MyTable.Score();
                        this.game.PlayerTurn = gameData.PlayerTurn;
                        this.game.GameStatus = gameData.GameStatus;

                        // A fresh layout starts with no selected card; input is enabled only when
                        // it is the user's turn.
                        this.SelectedNextCardInfo = null;
                        if (Globals.IsOrientationPortrait)
                        {
                            CreateGameLayoutPort();
                        }
                        else
                        {
                            CreateGameLayoutLand();
                        }

                        // Taps are enabled only when the reply says it is the user's turn;
                        // otherwise UserInput keeps its earlier value.
                        if (game.PlayerTurn == Player.You)
                        {
                            this.UserInput = true;

                        }
                    }
                    catch (Exception ex)
                    {
                        SharedHelper.TrackException(ex);
                        // Rethrown so the outer catch also sees the failed build.
                        throw;
                    }
                }

                // If no changes detecktet in gameData
                if (this.gameData.PlayerTurn == gameUpdate.PlayerTurn)
                {
                    // Right after a build gameData is this same reply, so the method ends here; on
                    // later replies it ends when the turn has not changed, so a poll while still
                    // waiting changes nothing on screen.
                    this.IsWorking = false;
                    return;
                }

                // The in-place update touches controls, so it runs on the main thread.
                Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        try
                        {
                            // On a finished game the selected dealt card, if any, is blanked so
                            // nothing more can be placed with it.
                            if (gameUpdate.GameStatus == GameStatus.Completed)
                            {
                                // set unusable image
                                if (this.SelectedNextCardInfo?.Image != null)
                                {
                                    this.SelectedNextCardInfo.Image.Source = Globals.ImageHelper.GetEmptyCard();
                                }
                            }
                            else
                            {
                                // Classic games reuse the one dealt-card image and swap in the new
                                // card from the reply.
                                if (this.game.GameType == enumPokerSquaresGameType.Classic)
                                {
                                    // Set new next card
                                    this.SelectedNextCardInfo.Image.Source = Globals.ImageHelper.GetCard(gameUpdate.NextCard.Code);
                                    this.SelectedNextCardInfo.Card = gameUpdate.NextCard;
                                }
                                else if (this.game.GameType == enumPokerSquaresGameType.Battle)
                                {
                                    // Walks the dealt-card slots from the last down to the first
                                    // so that removing entries from NextCardInfos does not shift
                                    // the indexes still to be visited; slots beyond the new card
                                    // count are blanked and dropped.
                                    for (int i = 2; i >= 0; i--)
                                    {
                                        // Slot i is touched only if it still exists in the list.
                                        // Example: three slots and a reply with two cards blanks
                                        // and removes slot 2, then refreshes slots 1 and 0.
                                        if (this.NextCardInfos.Count >= i + 1)
                                        {
                                            SelectedNextCardInfo nextCardInfo = this.NextCardInfos[i];
                                            if (gameUpdate.NextCards.Count < i + 1)
                                            {
                                                nextCardInfo.Image.Source = Globals.ImageHelper.GetEmptyCard();
                                                NextCardInfos.Remove(nextCardInfo);
                                            }
                                            else
                                            {
                                                nextCardInfo.Image.Source = Globals.ImageHelper.GetCard(gameUpdate.NextCards[i].Code);
                                                nextCardInfo.Card = gameUpdate.NextCards[i];
                                            }

                                            // Every remaining or blanked slot returns to normal
                                            // size and opacity, undoing any selection marks.
                                            nextCardInfo.Image.Scale = 1;
                                            nextCardInfo.Image.Opacity = 1;
                                        }
                                    }

                                    // The multi-card selection is cleared because the cards behind
                                    // the images may have changed; the user has to pick again.
                                    this.SelectedNextCardInfo = null;
                                }
                            }

                            // The selected image is made opaque again after being dimmed by a
                            // preview.
                            if (this.SelectedNextCardInfo?.Image != null)
                            {
                                this.SelectedNextCardInfo.Image.Opacity = 1;
                            }

                            //Update player turn
                            this.lblPlayerTurn.Text = PlayerTurnString(gameUpdate);

                            //Set new game
                            this.gameData = gameUpdate;

                            //Set new scores
                            this.game.OpponentScore = this.gameData.OpponentTable.Score();
                            // Scores, turn and status are copied back onto the game summary, where
                            // polling, auto-scroll and the labels below read them.
                            this.game.MyScore = this.gameData.MyTable.Score();
                            this.game.PlayerTurn = this.gameData.PlayerTurn;
                            this.game.GameStatus = this.gameData.GameStatus;



                        }
                        catch (Exception ex)
                        {
                            // The location tag tells which part of the update failed; the rethrow
                            // skips the remaining steps.
                            SharedHelper.TrackException(ex, "Location:Nextcard/info");
                            throw;
                        }

                        try
                        {

                            // When the turn has passed back to the user, the opponent's newly
                            // placed card is drawn into the opponent grid and input is re-enabled.
                            if (gameUpdate.PlayerTurn == Player.You)
                            {
                                // The user's own last card loses its 0.85 highlight now that the
                                // opponent has moved.
                                if (LastSelectedImg != null)
                                {
                                    LastSelectedImg.Scale = 1;
                                }
                                LastSelectedImg = null;
                                // Grid-row offset for the opponent's cards: 1 in portrait, where
                                // the column scores take row 0.
                                int opponentOffsetRow = 1;
                                // Reads the card the opponent just placed, at the position
                                // reported in the reply.
                                com.LanlaTor.PokerSquares.Shared.Classes.Card card = gameUpdate.OpponentTable.GetAt(gameUpdate.LastPositionX, gameUpdate.LastPositionY);

                                if (!Globals.IsOrientationPortrait)
                                {
                                    opponentOffsetRow = 0;
                                }

                                // The opponent grid is built with its card rows shifted down one
                                // in portrait (column scores sit in row 0), so the lookup adds the
                                // same offset; in landscape the cards start at row 0. Example:
                                // portrait, LastPositionX 2 and LastPositionY 3 finds the image at
                                // column 2, row 4.
                                Image img = (Image)OpponentGrid.Children.FirstOrDefault(x => (Grid.GetColumn(x) == gameUpdate.LastPositionX && Grid.GetRow(x) == gameUpdate.LastPositionY + opponentOffsetRow));
                                // The empty slot image for that cell takes the opponent's card,
                                // shrunk to mark it as the newest move.
                                if (img != null)
                                {
                                    img.Source = Globals.ImageHelper.GetCard(card.Code);
                                    img.Scale = 0.85;
                                    img.Opacity = 1;
                                }
                                // Kept so the highlight can be reset after the user's next move.
                                LastPlacedImg = img;
                                if (Globals.Settings.AutoScrollToPlayerTable)
                                {
                                    // Scrolls to the user's grid after 2 seconds when auto-scroll
                                    // is enabled.
                                    Device.StartTimer(new TimeSpan(0, 0, 0, 0, 2000), OnScrollTablesYour);
                                }
                                // Input is enabled for the user's move.
                                UserInput = true;
                            }
                            else
                            {
                                if (LastPlacedImg != null)
                                {
                                    // The opponent's previously highlighted card returns to full
                                    // size.
                                    LastPlacedImg.Scale = 1;
                                }

                                if (LastSelectedImg != null)
                                {
                                    // When the turn goes to the opponent, the user's placed card
                                    // stops accepting taps and becomes the highlighted last
                                    // placement.
                                    LastSelectedImg.GestureRecognizers.Clear();
                                }

                                // The user's confirmed card becomes the highlighted last placement
                                // until the opponent moves.
                                LastPlacedImg = LastSelectedImg;
                                if (Globals.Settings.AutoScrollToPlayerTable)
                                {
                                    // Scrolls to the opponent's grid after one second when
                                    // auto-scroll is enabled.
                                    Device.StartTimer(new TimeSpan(0, 0, 0, 0, 1000), OnScrollTablesOpponent);
                                }
                                // The re-invite prompt only appears once, when the game ended with
                                // the user's final move as detected in CardPosition_Tapped.
                                if (gameUpdate.GameStatus == GameStatus.Completed && ShowReinviteMenu)
                                {
                                    // The menu icon is made visible before the re-invite question
                                    // is asked.
                                    imgMenu.IsVisible = true;
                                    ShowReInviteMenu();
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            SharedHelper.TrackException(ex, "Location:Images");
                            throw;
                        }


                        try
                        {
                            // Refreshes the five column and five row scores of both grids by
                            // locating the labels CreateTableLayout placed.
                            for (int i = 0; i < 5; i++)
                            {
                                // The opponent's column scores are in row 0 in portrait and in row
                                // 5 in landscape.
                                int opponentScoreRow = 0;
                                if (!Globals.IsOrientationPortrait)
                                {
                                    opponentScoreRow = 5;
                                }

                                // The labels are found by grid position; a position with no label
                                // is skipped.
                                Label lblScore = (Label)OpponentGrid.Children.FirstOrDefault(x => (Grid.GetColumn(x) == i && Grid.GetRow(x) == opponentScoreRow));
                                if (lblScore != null)
                                {
                                    lblScore.Text = gameUpdate.OpponentTable.ColumnScores[i].ToString();
                                }

                                // Row-score labels sit in column 5; for the opponent in portrait
                                // they are one row lower because of the score row on top.
                                lblScore = (Label)OpponentGrid.Children.FirstOrDefault(x => (Grid.GetColumn(x) == 5 && Grid.GetRow(x) == i + (Globals.IsOrientationPortrait ? 1 : 0)));
                                if (lblScore != null)
                                {
                                    lblScore.Text = gameUpdate.OpponentTable.RowScores[i].ToString();
                                }

                                // The user's column scores are in row 5 and its row scores in rows
                                // 0 to 4, in both orientations.
                                lblScore = (Label)YourGrid.Children.FirstOrDefault(x => (Grid.GetColumn(x) == i && Grid.GetRow(x) == 5));
                                if (lblScore != null)
                                {
                                    lblScore.Text = gameUpdate.MyTable.ColumnScores[i].ToString();
                                }

                                lblScore = (Label)YourGrid.Children.FirstOrDefault(x => (Grid.GetColumn(x) == 5 && Grid.GetRow(x) == i));
                                if (lblScore != null)
                                {
                                    lblScore.Text = gameUpdate.MyTable.RowScores[i].ToString();
                                }
                            }

                            // Header totals use the scores copied onto the game summary above.
                            this.lblOpponentScore.Text = game.OpponentUsername + " " + StringResources.Score.ToLower() + ": " + game.OpponentScore.ToString();
                            this.lblMyScore.Text = StringResources.YourScore + ": " + game.MyScore.ToString();
                        }
                        catch (Exception ex)
                        {
                            SharedHelper.TrackException(ex, "Location:Update scores");
                        }
                        // The busy flag is cleared only after the whole update has run.
                        this.IsWorking = false;
                    }
                    catch
                    {
                        // This is an error in the rendering of the game layout due to late arrived server repond
                    }
                });
            }
            catch (Exception ex)
            {
                SharedHelper.TrackException(ex);
            }
        }

        /// <summary>
        /// True while a server request is running; Update, timers and taps check it so only one
        /// request runs at a time.
        /// </summary>
        private bool IsWorking
        {
            get { return this.m_IsWorking; }
            // Setting the flag also swaps the refresh icon for the spinner, marshalled to the main
            // thread because it is set from web callbacks.
            set
            {
                // The flag changes at once; the visual change is queued on the main thread because
                // callers include web callbacks.
                m_IsWorking = value;
                Device.BeginInvokeOnMainThread(() =>
                {
                    // The refresh icon and the spinner swap places while a request runs.
                    imgRefresh.IsVisible = !value;
                    ActivityIndicator.IsVisible = value;
                    ActivityIndicator.IsRunning = value;
                });
            }
        }

        /// <summary>
        /// Asks once at the end of a game whether to invite the same opponent to a new game of the
        /// same type.
        /// </summary>
        private async void ShowReInviteMenu()
        {
            try
            {
                // Cleared first so the prompt cannot be shown twice for the same game.
                ShowReinviteMenu = false;

                // The alert returns true for Yes and false for No.
                bool ans1 = await DisplayAlert(StringResources.MenuReInvite, null, StringResources.Yes, StringResources.No);
                if (ans1)
                {
                    // The request is marked busy so no other request starts while the invite is
                    // posted.
                    IsWorking = true;

                    DtoInviteUser inviteUser = new DtoInviteUser() { InviterId = Globals.UserId, InvitedId = game.OpponentId, GameType = game.GameType };
                    // The reply comes back under the InviteUser key; the completion handler has no
                    // branch for it, so it only clears IsWorking there.
                    webApi.PostDataEncrypted<DroMyGames>(UrlPokerSquares.InviteUser, inviteUser);
                }
            }
            catch (Exception ex)
            {
                SharedHelper.TrackException(ex);
            }
        }

        /// <summary>
        /// Shows the action sheet with the invite entry and, while the game is still running, the
        /// resign entry, then confirms the chosen action.
        /// </summary>
        private async void ShowMenu()
        {
            try
            {
                // The localized text has a _USER_ placeholder replaced by the opponent's name.
                string InviteUserNewGame = StringResources.InviteUserToNewGame.Replace("_USER_", game.OpponentUsername);

                List<string> actionSheets = new List<string>();
                actionSheets.Add(InviteUserNewGame);

                // Resigning is offered only while the game has not ended.
                if (!gameEnded)
                {
                    actionSheets.Add(StringResources.ResignFromGame);
                }
                string cancel = null;
                // A cancel button is added only on iOS.
                if (Device.RuntimePlatform == Device.iOS)
                {
                    // Other platforms pass a null cancel text, so the sheet is dismissed without a
                    // cancel button.
                    cancel = StringResources.MenuCancel;
                }

                // The sheet returns the chosen text, the cancel text, or null when dismissed.
                string action = await DisplayActionSheet(null, cancel, null, actionSheets.ToArray());

                // The chosen action is matched by its text, so the invite entry has the opponent's
                // name substituted the same way in both places.
                if (action == InviteUserNewGame)
                {
                    // A second confirmation is asked before the invite is sent.
                    bool ans1 = await DisplayAlert(StringResources.InviteUserToPlay.Replace("_USER_", game.OpponentUsername), null, StringResources.Yes, StringResources.No);
                    if (ans1)
                    {
                        // The invite is posted the same way as from ShowReInviteMenu.
                        IsWorking = true;

                        DtoInviteUser inviteUser = new DtoInviteUser() { InviterId = Globals.UserId, InvitedId = game.OpponentId, GameType = game.GameType };
                        webApi.PostDataEncrypted<DroMyGames>(UrlPokerSquares.InviteUser, inviteUser);
                    }
                }
                else if (action == StringResources.ResignFromGame)
                {
                    // Resigning needs a Yes on a confirmation dialog.
                    bool ans1 = await DisplayAlert(StringResources.ResignFromGame + "?", null, StringResources.Yes, StringResources.No);
                    if (ans1)
                    {
                        // The resign request marks the page busy; WebApi_Completed leaves the page
                        // on success.
                        this.IsWorking = true;

                        DtoResign resign = new DtoResign() { UserId = Globals.UserId, GameId = this.game.Id };

                        // The reply is a plain response under the ResignFromGame key.
                        webApi.PostDataEncrypted<DroResponse>(UrlPokerSquares.ResignFromGame, resign);
                    }
                }
            }
            catch (Exception ex)
            {
                SharedHelper.TrackException(ex);
            }
        }

        private void ChangeZoomTable()
        {
            // Each tap grows the cards by raising the multiplier in steps of 0.1 until the
            // computed size really changes; once the size is 32 or below it resets to a multiplier
            // of 1.
            if (Globals.CardActualSize > 32)
            {
                int oldCardSize = Globals.CardActualSize;
                // The multiplier is raised until the whole-number card size changes. Example: if
                // 1.1 still rounds to the same size, the loop continues to 1.2, and so on.
                while (oldCardSize == Globals.CardActualSize)
                {
                    Globals.CardSizeMultiplier += 0.1;
                    Globals.CalculateCardSize();
                }
            }
            else
            {
                // A reset sets the multiplier back to 1 and recalculates the size.
                Globals.CardSizeMultiplier = 1;
                Globals.CalculateCardSize();
            }
            // Card images are prepared again for the new size before the layout is rebuilt.
            Globals.ImageHelper.PreparImages();

            // The layout matching the current orientation is rebuilt with the new card size.
            if (Globals.IsOrientationPortrait)
            {
                this.CreateGameLayoutPort();
            }
            else
            {
                this.CreateGameLayoutLand();
            }
        }

        /// <summary>
        /// Adds a centred ad control to the bottom of the given stack, using the same banner unit
        /// id as the page's ad.
        /// </summary>
        private void CreateUwpAd(StackLayout sl, LayoutOptions layoutOption)
        {
            sl.Children.Add(new Controls.AdControlView()
            {
                AdUnitId = Globals.AdMobBannerId,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.End
            });
        }

        /// <summary>
        /// Keeps the ad web view on its ad page and sends other navigations to the system browser.
        /// </summary>
        private void WebView_Navigated(object sender, WebNavigatedEventArgs e)
        {
            // Navigation away from the ad pages opens in the external browser and the web view is
            // reset to the ad page.
            if (e.Url.StartsWith("http://www.ads-host.example/ads/") == false)
            {
                 // The link is opened in the system browser without awaiting, and the web view is
                 // then set back to the ad page.
                 Launcher.OpenAsync(new Uri(e.Url));
                ((WebView)sender).Source = new UrlWebViewSource { Url = "http://www.ads-host.example/ads/PokerSquaresResponsive.aspx" };
            }
        }
    }
}
