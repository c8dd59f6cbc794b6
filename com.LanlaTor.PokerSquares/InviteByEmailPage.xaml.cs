/*
 * Lets the user send a game invitation by email and handles the server's reply. The constructor
 * subscribes to the WebApi events. btnSendEmail_Clicked checks the address, marks the page busy
 * and posts an encrypted DtoInviteUser without waiting for the reply. The reply arrives later in
 * WebApi_Completed or WebApi_Failed, which tell requests apart by URL, clear the busy state and
 * show alerts. A successful invite replaces Globals.MyGames and closes the page. While the page is
 * busy, both back paths cancel the request instead of leaving.
 */
using System;
using Xamarin.Forms;
using LanlaTor.AppShared.Classes;
using com.LanlaTor.PokerSquares.Shared.DTO;
using com.LanlaTor.PokerSquares.Shared.Classes;
using com.LanlaTor.PokerSquares.Classes;

namespace com.LanlaTor.PokerSquares
{
    public partial class InviteByEmailPage : ContentPage
    {
        /// <summary>
        /// One client per page; the result of every request it sends comes back only through its
        /// Completed and Failed events.
        /// </summary>
        WebApi webApi;
        /// <summary>
        /// Taken from the constructor and copied into each invitation that is sent.
        /// </summary>
        enumPokerSquaresGameType Gametype;
        public InviteByEmailPage(enumPokerSquaresGameType gametype)
        {
            try
            {
                InitializeComponent();

                Gametype = gametype;
                NavigationPage.SetHasNavigationBar(this, false);

                // Background
                imgBackground.Source = ImageHelper.GetImage("Background.jpg");

                // WebApi
                webApi = new WebApi(Globals.BaseAddress, Globals.WebApiPassword, Globals.Salt, Globals.Auth);
                // Subscribed before any send, so a fast reply is not missed.
                webApi.Completed += WebApi_Completed;
                webApi.Failed += WebApi_Failed;

                // Labels
                editorMessage.HeightRequest = Globals.ScreenHeight / Globals.ScreenDensity / 3;

                // If Settings is null, the signature line is left empty instead of throwing.
                editorMessage.Text = $"Hi!\n\nDo you want to play a game of Poker Squares Battle with me?\n\nRegards\n" +
                                     $"{Globals.Settings?.Username}\n";
            }
            catch (Exception ex)
            {
                SharedHelper.TrackException(ex);
            }
        }

        /// <summary>
        /// The busy flag has no field of its own; it is read from the indicator's IsRunning. The
        /// setter changes visibility and running together so the two always match.
        /// </summary>
        bool IsWorking
        {
            get
            {
                return ActivityIndicator.IsRunning;
            }
            set
            {
                ActivityIndicator.IsVisible = value;
                ActivityIndicator.IsRunning = value;
            }
        }

        void ImgBack_Tapped(object sender, EventArgs e)
        {
            try
            {
                // While busy, a first tap only cancels the request, and a second tap then leaves
                // the page.
                if (IsWorking)
                {
                    IsWorking = false;
                    if (webApi.IsRunning)
                    { webApi.CancelPendingRequests(); }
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

        void btnSendEmail_Clicked(object sender, EventArgs e)
        {
            try
            {
                // Test Input
                if (string.IsNullOrWhiteSpace(entryEmail.Text))
                { throw new ArgumentException(StringResources.errorInvalidEmail); }

                // Blank text is rejected above first, so Trim is never called on null here.
                if (!SharedHelper.ValidateEmailAddress(entryEmail.Text.Trim()))
                { throw new ArgumentException(StringResources.errorInvalidEmail); }

                // The limit is checked after trimming, so surrounding spaces do not count toward
                // the 50 characters.
                if (entryEmail.Text.Trim().Length > 50)
                { throw new ArgumentException(StringResources.errorEmailToLong); }

                // Working
                IsWorking = true;

                // Invitation
                var inviteUser = new DtoInviteUser()
                {
                    InviterId = Globals.UserId,
                    InvitedEmail = entryEmail.Text.Trim(),
                    GameType = Gametype,
                    Message = editorMessage.Text.Replace("\n", "<br />")
                };
                // This call returns before the server replies, and IsWorking stays true until a
                // handler clears it.
                webApi.PostDataEncrypted<DroMyGames>(UrlPokerSquares.InviteUserByEmail, inviteUser);
            }
            catch (ArgumentException ex)
            {
                // Input errors are shown to the user but not tracked.
                DisplayAlert(StringResources.UpdateUserInfo, ex.Message, "OK");
            }
            catch (Exception ex)
            {
                SharedHelper.TrackException(ex);
                DisplayAlert(StringResources.UpdateUserInfo, ex.Message, "OK");
            }
        }

        /// <summary>
        /// Here sender is the payload: a string for CheckConnection or a DroMyGames for the invite.
        /// The value e is the URL that identifies the request.
        /// </summary>
        void WebApi_Completed(object sender, string e)
        {
            try
            {
                IsWorking = false;
                if (e == UrlPokerSquares.CheckConnection)
                {
                    // The check is case-insensitive, so "OK" and "ok" both count as success.
                    if (!((string)sender).ToLower().Contains("ok"))
                    { DisplayAlert(StringResources.errorServerConnection, "", "OK"); }
                }
                else if (e == UrlPokerSquares.InviteUserByEmail)
                {
                    var actionResult = (DroMyGames)sender;

                    if (actionResult.Ok)
                    {
                        // Set Global MyGames
                        Globals.MyGames = actionResult;

                        DisplayAlert(StringResources.MenuInvitation.Replace(":", ""), actionResult.Message, "OK");
                        Navigation.PopAsync();
                    }
                    else
                    {
                        DisplayAlert("", actionResult.Message, "OK");
                    }
                }
            }
            catch (Exception ex)
            {
                SharedHelper.TrackException(ex);
            }
        }

        void WebApi_Failed(object sender, string e)
        {
            try
            {
                // A failure with exactly this text is ignored without an alert. The return skips
                // the IsWorking reset below; the cancelling paths have already cleared it.
                if ((string)sender == "A task was canceled.")
                {
                    // Do nothing
                    return;
                }
                else if (e == UrlPokerSquares.CheckConnection)
                {
                    DisplayAlert(StringResources.errorServerConnection, "", "OK");
                }
                else if (e == UrlPokerSquares.InviteUserByEmail)
                {
                    SharedHelper.TrackException("InviteByEmailPage:WebApi_Failed", new string[] { "URL: " + UrlPokerSquares.InviteUserByEmail, "Sender: " + sender });
                    DisplayAlert("", (string)sender, "OK");
                }
            }
            catch (Exception ex)
            {
                SharedHelper.TrackException(ex);
            }
            // This runs outside the try, so the busy state is cleared even when showing an alert
            // throws.
            IsWorking = false;
        }

        protected override bool OnBackButtonPressed()
        {
            try
            {
                // The base result is ignored. Returning true while a send is running cancels that
                // send and keeps the page open, and returning false otherwise lets the platform
                // close the page.
                base.OnBackButtonPressed();
                if (IsWorking)
                {
                    IsWorking = false;
                    if (webApi.IsRunning)
                    { webApi.CancelPendingRequests(); }
                    return true;
                }
                else
                { return false; }
            }
            catch { }
            // Reached only on an exception, which keeps the page open.
            return true;
        }
    }
}
