/*
 * Lets a user change their password. The three entry fields are checked on the device first, and
 * then an encrypted update request is posted through a WebApi instance. The page reacts to that
 * instance's Completed and Failed events. Both handlers choose what to do by the URL string passed
 * as the event argument, so one WebApi object can carry several kinds of request. IsWorking is
 * both the pending-request flag and the UI lock: it is set to true just before posting and cleared
 * at the start of either handler. While it is true, the back button or the back image cancels the
 * request instead of leaving the page.
 */
using LanlaTor.AppShared.Classes;
using System;
using Xamarin.Forms;
using static com.LanlaTor.PokerSquares.Shared.Classes.SharedHelper;
using Vibrate = Xamarin.Essentials.Vibration;
using com.LanlaTor.PokerSquares.Shared.DTO;
using com.LanlaTor.PokerSquares.Shared.Classes;

namespace com.LanlaTor.PokerSquares
{
    public partial class ChangePasswordPage : ContentPage
    {
        #region Fields

        /// <summary>
        /// Created once in the constructor with settings from Globals, and its events are wired
        /// there, so every reply for this page arrives in WebApi_Completed or WebApi_Failed.
        /// </summary>
        private WebApi webApi;

        #endregion

        #region Constructor

        public ChangePasswordPage()
        {
            InitializeComponent();
            NavigationPage.SetHasNavigationBar(this, false);
            imgBackground.Source = Classes.ImageHelper.GetImage("Background.jpg");
            this.webApi = new WebApi(Globals.BaseAddress, Globals.WebApiPassword, Globals.Salt, Globals.Auth);
            this.webApi.Completed += WebApi_Completed;
            this.webApi.Failed += WebApi_Failed;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Reading returns the spinner's running state, so the spinner itself holds the pending
        /// flag. Setting it shows or hides the spinner and turns off or on all three entries and
        /// both buttons, which blocks a second submit while a request is outstanding.
        /// </summary>
        private Boolean IsWorking
        {
            get
            {
                return ActivityIndicator.IsRunning;
            }
            set
            {
                this.ActivityIndicator.IsVisible = value;
                this.ActivityIndicator.IsRunning = value;
                this.entryOldPassword.IsEnabled = !value;
                this.entryNewPassword.IsEnabled = !value;
                this.entryConfirmPassword.IsEnabled = !value;
                this.btnChangePassword.IsEnabled = !value;
                this.btnForgotPassword.IsEnabled = !value;
            }
        }

        #endregion

        #region Events

        private void btnChangePassword_Clicked(object sender, EventArgs e)
        {
            try
            {
                // Empty fields are checked first so the Trim calls below never run on null text.
                // Each failed check throws an ArgumentException, which the catch below shows as an
                // alert, so no request is sent.
                if (String.IsNullOrWhiteSpace(this.entryOldPassword.Text) ||
                    String.IsNullOrWhiteSpace(this.entryNewPassword.Text) ||               
                    String.IsNullOrWhiteSpace(this.entryConfirmPassword.Text))
                {
                    throw new ArgumentException(StringResources.errorCompleteAllFields);
                }

                // The comparison uses trimmed text, so "abc123 " and "abc123" count as a match.
                if (this.entryNewPassword.Text.Trim() != this.entryConfirmPassword.Text.Trim())
                {
                    throw new ArgumentException(StringResources.errorPasswordMatch);
                }

                // The trimmed new password must be 6 to 50 characters long. For example, "  12345
                // " trims to 5 characters and is rejected, even though the raw text has 9.
                if (this.entryNewPassword.Text.Trim().Length < 6)
                {
                    throw new ArgumentException(StringResources.errorPasswordLength);
                }

                if (this.entryNewPassword.Text.Trim().Length > 50)
                {
                    throw new ArgumentException(StringResources.errorPasswordToLong);
                }

                // The old password only has the upper limit checked, with no minimum length.
                if (this.entryOldPassword.Text.Trim().Length > 50)
                {
                    throw new ArgumentException(StringResources.errorPasswordToLong);
                }

                this.IsWorking = true;

                var userInfoToUpdate = new DeoUserInfo
                {
                    Id = Globals.UserId,
                    Password = this.entryNewPassword.Text.Trim(),
                    OldPassword = this.entryOldPassword.Text.Trim()
                };

                // The call returns without waiting for the server. The result arrives later
                // through Completed or Failed with UpdateUserInfo as the URL, and that URL is what
                // tells WebApi_Completed to cast sender to DroResponse.
                this.webApi.PostDataEncrypted<DroResponse>(UrlPokerSquares.UpdateUserInfo, userInfoToUpdate);
            }
            catch (ArgumentException ex)
            {
                SharedHelper.TrackException(ex);
                DisplayAlert(StringResources.ChangePassword, ex.Message, "OK");
            }
            catch (Exception ex)
            {
                SharedHelper.TrackException(ex);
                DisplayAlert(StringResources.ChangePassword, ex.Message, "OK");
            }
        }

        private void btnForgotPassword_Clicked(object sender, EventArgs e)
        {
            // The alert is not awaited, so UpdateUserInfoPage is pushed without waiting for the
            // user to close the alert.
            DisplayAlert(StringResources.btnForgotPassword, StringResources.ForgotPasswordInfo, "Ok");
            Navigation.PushAsync(new UpdateUserInfoPage());
        }

        /// <summary>
        /// Verwerkt het antwoord van de webApi en de url die gegenereerd is.
        /// </summary>
        /// <param name="sender">Antwoord van de webapi.</param>
        /// <param name="e">Gegenereerde url van de webApi.</param>
        private void WebApi_Completed(object sender, String e)
        {
            try
            {
                // Cleared first so the page unlocks whatever the outcome, even if a cast below
                // throws.
                this.IsWorking = false;

                // The type of sender depends on the URL: a string for CheckConnection and a
                // DroResponse for UpdateUserInfo. Any other URL is ignored.
                if (e == UrlPokerSquares.CheckConnection)
                {
                    // server antwoord aan het controleren.
                    if (!((String)sender).ToLower().Contains("ok"))
                    {
                        DisplayAlert(StringResources.errorServerConnection, "", "OK");
                    }
                }
                else if (e == UrlPokerSquares.UpdateUserInfo)
                {
                    // antwoord splitsen
                    var antwoord = (DroResponse)sender;

                    // kijken of alles ok is.
                    if (antwoord.Ok)
                    {
                        // The trimmed value is stored, as the server got it.
                        Globals.Settings.Password = this.entryNewPassword.Text.Trim();
                        // The password is saved in local settings only after the server answers
                        // Ok, so a rejected change leaves the stored password as it was.
                        Globals.Settings.Save();

                        DisplayAlert(StringResources.ChangePassword, StringResources.PasswordChanged, "OK");
                        this.Navigation.PopAsync();
                    }
                    else
                    {
                        // The server's own Message is shown as the reason the change failed.
                        DisplayAlert(StringResources.errorChangePassword, antwoord.Message, "OK");
                    }
                }
            }
            catch (Exception ex)
            {
                SharedHelper.TrackException(ex);
                DisplayAlert("Error", "Unexpected error: " + ex.Message, "OK");
            }
        }

        /// <summary>
        /// Verwerkt de mislukte webApi aanroepen.
        /// </summary>
        /// <param name="sender">Error</param>
        /// <param name="e">Gegenereerde url van de webApi.</param>
        private void WebApi_Failed(object sender, String e)
        {
            try
            {
                this.IsWorking = false;

                // geannuleerde taak uitvangen.
                if ((String)sender == "A task was canceled.")
                {
                    // A cancellation, such as one started by the back handlers below, arrives with
                    // this exact text and is dropped without an alert. Any other wording falls
                    // through to the URL checks.
                    return;
                }

                if (e == UrlPokerSquares.CheckConnection)
                {
                    // server is niet bereikbaar
                    DisplayAlert(StringResources.errorServerConnection, "", "OK");
                }
                else if (e == UrlPokerSquares.UpdateUserInfo)
                {
                    // For failures, sender carries the error text, which becomes the body of the
                    // alert.
                    DisplayAlert(StringResources.errorChangePassword, (String)sender, "OK");
                }
            }
            catch (Exception ex)
            {
                SharedHelper.TrackException(ex);
                DisplayAlert("Error", "Unexpected error: " + ex.Message, "OK");
            }
        }

        /// <summary>
        /// Voegt een event toe aan de back button.
        /// </summary>
        /// <returns></returns>
        protected override bool OnBackButtonPressed()
        {
            try
            {
                // The base result is ignored. Every path in this method returns true, so the
                // platform never does its own back navigation and the page pops itself.
                base.OnBackButtonPressed();

                // While a request is pending, the first back press only cancels it and unlocks the
                // page, returning true; navigating away takes a second press.
                if (this.IsWorking)
                {
                    this.IsWorking = false;

                    // annuleer alle web-api aanroepen
                    if (this.webApi.IsRunning)
                    {
                        this.webApi.CancelPendingRequests();
                    }

                    return true;
                }
                else
                {
                    // With nothing pending, one press leaves the page.
                    this.Navigation.PopAsync();
                    return true;
                }

            }
            catch
            {
            }
            // Reached only when something above threw. The exception is swallowed and true is
            // still returned, so the page stays open.
            return true;
        }

        private void ImgBack_Tapped(object sender, EventArgs e)
        {
            try
            {
                // Works like the back button: a tap while a request is pending only cancels it and
                // unlocks the page, and a second tap leaves.
                if (this.IsWorking)
                {
                    this.IsWorking = false;

                    // annuleer alle web-api aanroepen
                    if (this.webApi.IsRunning)
                    {
                        this.webApi.CancelPendingRequests();
                    }
                }
                else
                {
                    this.Navigation.PopAsync();
                }
            }
            catch (Exception ex)
            {
                SharedHelper.TrackException(ex);
            }
        }

        #endregion
    }
}
