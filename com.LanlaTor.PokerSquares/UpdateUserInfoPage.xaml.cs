/*
 * Lets the user change their username, email and picture, or ask for a password reset, then sends
 * the change to the server. The constructor subscribes to the shared webApi's events before
 * filling the fields from Globals.UserInfo. Each button handler validates the entries, sets
 * IsWorking to lock the form, and posts an encrypted request. The reply arrives in
 * WebApi_Completed or WebApi_Failed, matched by request URL; these clear IsWorking and show an
 * alert. Both back paths cancel a running request on the first press and leave the page only when
 * idle.
 */
using System;
using System.IO;
using LanlaTor.AppShared.Classes;
using Xamarin.Forms;
using Xamarin.Essentials;
using com.LanlaTor.PokerSquares.Shared.Classes;
using com.LanlaTor.PokerSquares.Shared.DTO;

namespace com.LanlaTor.PokerSquares
{
	public partial class UpdateUserInfoPage : ContentPage
	{
		#region - Private Fields -

		/// <summary>
		/// One instance carries both requests, so its handlers must tell results apart by the URL
		/// string they receive.
		/// </summary>
		WebApi webApi;
		/// <summary>
		/// Stays null until a picture is picked; only then is ImageData set on the update, and it
		/// is kept for any later update from this page.
		/// </summary>
		byte[] userImageBytes = null;

		#endregion


		#region - Constructors -

		public UpdateUserInfoPage()
		{
			InitializeComponent();

			// Set properties
			NavigationPage.SetHasNavigationBar(this, false);

			// Background image
			imgBackground.Source = Classes.ImageHelper.GetImage("Background.jpg");

            // WebApi
            webApi = new WebApi(Globals.BaseAddress, Globals.WebApiPassword, Globals.Salt, Globals.Auth);
            // Subscribed before any post can run, so no reply is missed.
            webApi.Completed += WebApi_Completed;
            webApi.Failed += WebApi_Failed;

            // If Globals.UserInfo is null the entries stay empty and no tap recognizers are added,
            // so the picture cannot be changed.
            InitUserinfo();
		}

		#endregion


		#region - Properties -

		/// <summary>
		/// The spinner's running state doubles as the busy flag. Setting it true disables both
		/// entries and both buttons, so no second request starts while one runs. The back image
		/// stays enabled, which is how a request is cancelled.
		/// </summary>
		bool IsWorking
		{
			get => ActivityIndicator.IsRunning;
			set
			{
				// ActivityIndicator
				ActivityIndicator.IsVisible = value;
				ActivityIndicator.IsRunning = value;

				// Entrys
				entryUsername.IsEnabled = !value;
                entryEmail.IsEnabled = !value;

				// Buttons
				btnUpdateUserInfo.IsEnabled = !value;
				btnForgotPassword.IsEnabled = !value;
			}
		}

		#endregion


		#region - Public and private methods -

		void InitUserinfo()
		{
			// UserInfo
			if (Globals.UserInfo != null)
			{
				// Image
				if (string.IsNullOrEmpty(Globals.UserInfo.ImageUrl))
				{
                    imgUserPicture.Source = Classes.ImageHelper.GetImage("UnknownUser.png");
                }
				else
				{
                    // The URL is ImgBaseAddress followed by ImageUrl. TimeSpan(5, 0, 0, 0) is
                    // days, hours, minutes and seconds, so the cached picture is reused for five
                    // days.
                    imgUserPicture.Source = new UriImageSource
                    {
                        Uri = new Uri(Globals.ImgBaseAddress + Globals.UserInfo.ImageUrl),
                        CachingEnabled = true,
                        CacheValidity = new TimeSpan(5, 0, 0, 0)
                    };
                }

                // Add recognizer to Images
                imgUserPicture.GestureRecognizers.Add(new TapGestureRecognizer() { Command = new Command(() => GetNewUserImage()) });

                // Add recognizer to labels
                lblChangeUserPicture.GestureRecognizers.Add(new TapGestureRecognizer() { Command = new Command(() => GetNewUserImage()) });

                // Username
                entryUsername.Text = Globals.UserInfo.Username;

				// Email
				entryEmail.Text = Globals.UserInfo.Email;
			}
		}

		/// <summary>
		/// Being async void, any failure is caught below rather than passed to the caller.
		/// </summary>
		async void GetNewUserImage()
		{
			try
			{
				var result = await FilePicker.PickAsync(PickOptions.Images);
				// A null result means the picker was dismissed; the current picture and any
				// earlier picked bytes are kept.
				if (result != null)
				{
					// Get memorystream
					using (MemoryStream ms = new MemoryStream())
					{
						// Get stream
						using (var stream = await result.OpenReadAsync())
						{
							// The picked file is copied into memory so the bytes outlive the
							// picker stream. The display factory wraps a new MemoryStream around
							// the same array each time it is called, because one stream can be
							// read only once.
							await stream.CopyToAsync(ms);
						}

						// Save image stream
						userImageBytes = ms.ToArray();

						// Display image
						imgUserPicture.Source = ImageSource.FromStream(() => { return new MemoryStream(userImageBytes); });
					}
				}
			}
			catch (Exception ex)
			{
				// Errors while picking are only tracked; the user sees no alert.
				Shared.Classes.SharedHelper.TrackException(ex);
			}
		}

		/// <summary>
		/// While busy, a tap only stops the spinner and cancels; a second tap, now idle, goes back.
		/// </summary>
		void ImgBack_Tapped(object sender, EventArgs e)
		{
			try
			{
				// Stop
				if (IsWorking)
				{
					// Stop
					IsWorking = false;

					// Cancel
					if (webApi.IsRunning)
					{
						webApi.CancelPendingRequests();
					}
				}

				// Back to previous page
				else Navigation.PopAsync();
			}
			catch (Exception ex)
			{
				Shared.Classes.SharedHelper.TrackException(ex);
			}
		}

		/// <summary>
		/// Checks run in order and the first failure wins. For example, "a@b" fails the '@' rule
		/// before its length is checked.
		/// </summary>
		void btnUpdateUserInfo_Clicked(object sender, System.EventArgs e)
		{
			try
			{
				// Validate entryUsername
				if (string.IsNullOrWhiteSpace(entryUsername.Text))
				{
					// Each check throws ArgumentException so its localized message is shown by the
					// catch below.
					throw new ArgumentException(StringResources.errorCompleteAllFields);
				}

				// Validate username
				if (entryUsername.Text.Contains("@"))
				{
					throw new ArgumentException(StringResources.errorInvalidUsername);
				}

				// Validate email
				if (string.IsNullOrWhiteSpace(entryEmail.Text))
				{
					throw new ArgumentException(StringResources.errorInvalidEmail);
				}

				// Validate email address
				if (Shared.Classes.SharedHelper.ValidateEmailAddress(entryEmail.Text.Trim()) == false)
				{
					throw new ArgumentException(StringResources.errorInvalidEmail);
				}

				// Validate username length
				if (entryUsername.Text.Trim().Length <= 3)
				{
					// The trimmed username must be 4 to 50 characters. " abc " trims to 3 and is
					// rejected here; 51 characters fail the next check.
					throw new ArgumentException(StringResources.errorUsernameLength);
				}

				// Validate username length
				if (entryUsername.Text.Trim().Length > 50)
				{
					throw new ArgumentException(StringResources.errorUsernameToLong);
				}

				// Validate email length
				if (entryEmail.Text.Trim().Length > 50)
				{
					// Emails are limited to 50 characters after trimming, checked only after the
					// format passes.
					throw new ArgumentException(StringResources.errorEmailToLong);
				}

				// Start
				IsWorking = true;

                // Create
                DeoUserInfo dto = new DeoUserInfo
                {
                    Id = Globals.UserId,
                    Username = entryUsername.Text.Trim(),
                    Email = entryEmail.Text.Trim()
                };

                // Set user image
                if (userImageBytes != null) dto.ImageData = userImageBytes;

                // Update userinfo
                webApi.PostDataEncrypted<DeoUserInfo>(UrlPokerSquares.UpdateUserInfo2, dto);
			}
			catch (ArgumentException ex)
			{
				// Both catches show the exception message under the same title.
				DisplayAlert(StringResources.UpdateUserInfo, ex.Message, "OK");
			}
			catch (Exception ex)
			{
				DisplayAlert(StringResources.UpdateUserInfo, ex.Message, "OK");
			}
		}

		/// <summary>
		/// Runs the same checks as the update, except the '@' rule.
		/// </summary>
		void btnForgotPassword_Clicked(object sender, System.EventArgs e)
		{
			try
			{
				// Validate entryUsername
				if (string.IsNullOrWhiteSpace(entryUsername.Text))
				{
					throw new ArgumentException(StringResources.errorCompleteAllFields);
				}

				// Validate email
				if (string.IsNullOrWhiteSpace(entryEmail.Text))
				{
					throw new ArgumentException(StringResources.errorInvalidEmail);
				}

				// Validate email address
				if (Shared.Classes.SharedHelper.ValidateEmailAddress(entryEmail.Text.Trim()) == false)
				{
					throw new ArgumentException(StringResources.errorInvalidEmail);
				}

				// Validate username length
				if (entryUsername.Text.Trim().Length <= 3)
				{
					throw new ArgumentException(StringResources.errorUsernameLength);
				}

				// Validate username length
				if (entryUsername.Text.Trim().Length > 50)
				{
					throw new ArgumentException(StringResources.errorUsernameToLong);
				}

				// Validate email length
				if (entryEmail.Text.Trim().Length > 50)
				{
					throw new ArgumentException(StringResources.errorEmailToLong);
				}

				// Start
				IsWorking = true;

                // Create dataobject
                DtoLogin dto = new DtoLogin();
                // Values are trimmed just as they were when validated.
                dto.Username = entryUsername.Text.Trim();
                dto.Email = entryEmail.Text.Trim();

                // Forgot password
                webApi.PostDataEncrypted<DroResponse>(UrlPokerSquares.ForgotPassword, dto);
			}
			catch (ArgumentException ex)
			{
				DisplayAlert(StringResources.UpdateUserInfo, ex.Message, "OK");
			}
			catch (Exception ex)
			{
				DisplayAlert(StringResources.UpdateUserInfo, ex.Message, "OK");
			}
		}

		/// <summary>
		/// The sender holds the parsed reply and e the request URL. The sender's type depends on
		/// that URL: a string, DeoUserInfo or DroResponse.
		/// </summary>
		void WebApi_Completed(object sender, string e)
		{
			try
			{
				// Cleared first so the form unlocks whatever the reply holds.
				IsWorking = false;

				// CheckConnection
				if (e == UrlPokerSquares.CheckConnection)
				{
					// Any reply containing "ok" in any letter case counts as connected.
					if (((string)sender).ToLower().Contains("ok") == false)
					{
						DisplayAlert(StringResources.errorServerConnection, "", "OK");
					}
				}

                // UpdateUserInfo (v2)
                else if (e == UrlPokerSquares.UpdateUserInfo2)
                {
                    // Get dataobject
                    DeoUserInfo dto = (DeoUserInfo)sender;

                    // Success
                    if (dto.Ok)
                    {
                        // Set new Username in settings
                        Globals.Settings.Username = entryUsername.Text.Trim();
                        // The saved username comes from the entry, not from the returned object.
                        Globals.Settings.Save();

                        // Update Globals.UserInfo
                        if (Globals.UserInfo != null)
                        {
                            // The cached info is replaced with the server's reply only when one
                            // was already loaded.
                            Globals.UserInfo = dto;
                        }

                        // Show success message
                        DisplayAlert(StringResources.UpdateUserInfo, StringResources.UserInfoUpdated, "OK");

                        // Back to previous
                        Navigation.PopAsync();
                    }
                    // Failed
                    else
                    {
                        // Show message
                        DisplayAlert(StringResources.errorUpdateUserinfo, dto.Message, "OK");
                    }
                }

                // Forgot password
                else if (e == UrlPokerSquares.ForgotPassword)
                {
                    // Get dataobject
                    DroResponse dto = (DroResponse)sender;

                    // Show message
                    DisplayAlert(StringResources.btnForgotPassword, dto.Message, "OK");
                }
            }
            catch (Exception ex)
			{
				// Errors raised while handling a reply are shown to the user rather than tracked.
				DisplayAlert("Error", $"Unexpected error: {ex.Message}", "OK");
			}
		}

		/// <summary>
		/// On failure the sender is the error message as a string.
		/// </summary>
		void WebApi_Failed(object sender, string e)
		{
			try
			{
				// A reply matching the task-cancelled text returns after unlocking the form, so
				// cancelling through a back press shows no alert.
				IsWorking = false;

				// Task was cancelled
				if ((string)sender == "A task was canceled.") return;

				// CheckConnection
				if (e == UrlPokerSquares.CheckConnection)
				{
					DisplayAlert(StringResources.errorServerConnection, "", "OK");
				}

                // UpdateUserInfo (v2)
                else if (e == UrlPokerSquares.UpdateUserInfo2)
                {
                    // The server's failure text is shown as the alert body.
                    DisplayAlert(StringResources.errorUpdateUserinfo, (string)sender, "OK");
                }
			}
			catch (Exception ex)
			{
				DisplayAlert("Error", $"Unexpected error: {ex.Message}", "OK");
			}
		}

		/// <summary>
		/// Returns true on every path, so the platform never navigates by itself; the page leaves
		/// only through PopAsync.
		/// </summary>
		protected override bool OnBackButtonPressed()
		{
			try
			{
				// The base result is ignored, since this method decides what happens.
				base.OnBackButtonPressed();

				// Stop
				if (IsWorking)
				{
					// Stop
					IsWorking = false;

					// Cancel
					if (webApi.IsRunning)
					{
						webApi.CancelPendingRequests();
					}

					// While a request runs, the press only stops the spinner and cancels the
					// request; it does not call PopAsync and keeps the page.
					return true;
				}

				// Back to previous page
				else
				{
					// Reached only when no request is running.
					Navigation.PopAsync();
					return true;
				}
			}

			catch { return true; }
		}

		#endregion
	}
}
