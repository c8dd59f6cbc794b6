/*
 * Drives the app's sign-in screen. On construction it shows a startup panel, loads the saved
 * settings and asks the web API to check the connection. It then either logs in automatically with
 * stored credentials or shows a layout for logging in or creating an account. Server calls finish
 * through the WebApi Completed and Failed events, which branch on the request URL passed as the
 * event argument and read the response payload from sender. Layouts are rebuilt in code inside
 * slMainContent, IsWorking couples the activity indicator to the buttons, and a successful login
 * or registration fills Globals and pushes MyGames.
 */
using System;
using System.Globalization;
using com.LanlaTor.PokerSquares.Shared.Classes;
using com.LanlaTor.PokerSquares.Shared.DTO;
using Xamarin.Forms;
using LanlaTor.AppShared.Classes;

namespace com.LanlaTor.PokerSquares
{
	public partial class Login : ContentPage
	{
		#region Data
		/// <summary>
		/// Each layout method replaces these, so they refer to the controls of the last layout
		/// built. Fields a layout does not create keep their earlier value or stay null: the
		/// startup layout creates no Entry, and only the new-user layout creates entryEmail and
		/// entryPassword2.
		/// </summary>
		Entry entryUsername, entryPassword, entryEmail, entryPassword2;
		WebApi webApi;
		/// <summary>
		/// These buttons may be null or left over from an earlier layout, which is why
		/// EnableButtons checks each one for null.
		/// </summary>
		Button btnNewUser, btnLogin, btnCreateNewUser, btnForgotPassword, btnShowLogin;
		/// <summary>
		/// Created only by CreateLayoutStartup and used by LoadSettings to show progress text.
		/// </summary>
		Label lblInfo;
		#endregion

		#region Construktor
		public Login()
		{
			try
			{
				InitializeComponent();

				NavigationPage.SetHasNavigationBar(this, false);

				// One WebApi instance serves every request on this page, and its two events below
				// are the only way results come back.
				webApi = new WebApi(Globals.BaseAddress, Globals.WebApiPassword, Globals.Salt, Globals.Auth);
				webApi.Completed += WebApi_Completed;
				webApi.Failed += WebApi_Failed;
                
                InitLayout();
                // CreateLayoutStartup must run before LoadSettings because it creates lblInfo. If
                // the order were swapped, LoadSettings would throw on a null label and the catch
                // would skip the remaining setup.
                CreateLayoutStartup();             
                LoadSettings();

				// The arguments are passed through as they stand. Image loading is started without
				// being awaited, so the constructor returns before it finishes.
				Globals.ImageHelper = new Classes.ImageHelper(52, 5, Globals.IsOrientationPortrait);
				Globals.ImageHelper.PreparImagesAsync();
			}
			catch (Exception ex)
			{
				// Any failure during setup is only tracked, so the page can appear partly
				// initialised.
				SharedHelper.TrackException(ex);
			}
		}
		#endregion

		#region Layout
		void InitLayout()
		{
			try
			{
				ActivityIndicator.IsVisible = false;
				imgBackground.Source = Classes.ImageHelper.GetImage("Background.jpg");
			}
			catch (Exception ex)
			{
				SharedHelper.TrackException(ex);
			}
		}
		#endregion

		#region Load data
		void LoadSettings()
		{
            // Status text is set before each step so the startup panel shows which phase is
            // running.
            lblInfo.Text = StringResources.LoadingSettings;
			Globals.Settings = Classes.Settings.Load();

            lblInfo.Text = StringResources.CheckingConnection;
            // Setting IsWorking before the request lets the back button cancel the connection
            // check. WebApi_Completed or WebApi_Failed sets it back to false.
            IsWorking = true;
			webApi.GetData<string>(UrlPokerSquares.CheckConnection);
		}
		#endregion

		#region WebApi events
		/// <summary>
		/// Handles every successful response. e names the request URL and sender holds the typed
		/// result: a string for CheckConnection, DroMyGames for Login and NewUser, and DroResponse
		/// for ForgotPassword. IsWorking is cleared after the try/catch, so the indicator stops and
		/// the buttons return even when a branch throws.
		/// </summary>
		void WebApi_Completed(object sender, string e)
		{
			try
			{
				if (e == UrlPokerSquares.CheckConnection)
				{
					string ok = sender as string;
					// Auto-login happens only when the reply contains "ok!" (any case) and both
					// stored credentials are non-empty. Any other reply leads to the login/create
					// chooser.
					if(ok.ToLower().Contains("ok!") && Globals.Settings.Username != string.Empty && Globals.Settings.Password != string.Empty)
					{
						lblInfo.Text = StringResources.LoggingIn;
						PerformLogin(Globals.Settings.Username, Globals.Settings.Password);
					}
					else
					{
                        CreateLayoutLoginCreate();
						if (Globals.Settings.Username != string.Empty)
							entryUsername.Text = Globals.Settings.Username;
						if (Globals.Settings.Password != string.Empty)
							entryPassword.Text = Globals.Settings.Password;
						// A reply mentioning "database" gets the database alert. Any other reply
						// without "ok!" gets the server alert. An ok reply with no stored
						// credentials shows the chooser without an alert.
						if(ok.ToLower().Contains("database"))
                            DisplayAlert("", StringResources.errorDatabaseConnection, "OK");
						else if (!ok.ToLower().Contains("ok!"))
							DisplayAlert("", StringResources.errorServerConnection, "OK");
					}
                }
				else if (e == UrlPokerSquares.Login)
				{
					DroMyGames data = sender as DroMyGames;
                    if (data.Ok)
                    {
						// The entries are null when the login came from the auto-login path on the
						// startup panel. In that case the stored credentials are already current
						// and nothing is saved.
						if (entryUsername != null && entryPassword != null)
						{
							if (!string.IsNullOrWhiteSpace(entryUsername.Text) && !string.IsNullOrWhiteSpace(entryPassword.Text))
							{
								Globals.Settings.Username = entryUsername.Text.Trim();
								Globals.Settings.Password = entryPassword.Text.Trim();
								Globals.Settings.Save();
							}
						}

						// For either of these two fixed usernames, compared in lower case, logging
						// is turned on globally.
						if (Globals.Settings.Username.ToLower() == "devuser" || 
							Globals.Settings.Username.ToLower() == "devuser@mail.example")
                        {
							Globals.Log.LoggingEnabled = true;
                        }

						// MyGames is pushed only after the user id and game data are in Globals.
						Globals.UserId = data.Id;
						Globals.MyGames = data;

						Navigation.PushAsync(new MyGames());
                    }
                    else
                    {
						DisplayAlert(StringResources.errorLogin, StringResources.errorInvalidUserPassword, "OK");
                        // After a rejected login the login layout is rebuilt with new, empty
                        // entries.
                        CreateLayoutLogin();
                    }
                }
				else if (e == UrlPokerSquares.NewUser)
				{
					// Registration success follows the login path: the same globals are set, the
					// entered credentials are saved for later auto-login, and MyGames is pushed.
					// On failure, the server's message is shown and the form is kept.
					DroMyGames data = sender as DroMyGames;
					if(data.Ok)
					{
						Globals.UserId = data.Id;
						Globals.MyGames = data;

						if (entryUsername != null && entryPassword != null)
						{
							if (!string.IsNullOrWhiteSpace(entryUsername.Text) && !string.IsNullOrWhiteSpace(entryPassword.Text))
							{
								Globals.Settings.Username = entryUsername.Text.Trim();
								Globals.Settings.Password = entryPassword.Text.Trim();
								Globals.Settings.Save();
							}
						}

						Navigation.PushAsync(new MyGames());
					}
					else
					{
						DisplayAlert(StringResources.errorNewUser, data.Message, "OK");
					}
				}
				else if (e == UrlPokerSquares.ForgotPassword)
				{
					DroResponse data = sender as DroResponse;
					DisplayAlert(StringResources.btnForgotPassword, data.Message, "OK");
                    // The server message is shown whatever the outcome, and the user is returned
                    // to the login layout.
                    CreateLayoutLogin();
                }
			}
			catch (Exception ex)
			{
				SharedHelper.TrackException(ex);
                // An exception in any branch falls back to the login layout so the user is not
                // stuck on the startup panel.
                CreateLayoutLogin();
			}

			IsWorking = false;
		}

		/// <summary>
		/// Handles failed requests. For Login and NewUser, sender is read as a string and shown as
		/// the alert text. There is no ForgotPassword branch, so that failure only clears IsWorking
		/// below.
		/// </summary>
		void WebApi_Failed(object sender, string e)
		{
			try
			{
				if (e == UrlPokerSquares.CheckConnection)
				{
					DisplayAlert(StringResources.errorServerConnection, "", "OK");
                    CreateLayoutLogin();
                }
                else if (e == UrlPokerSquares.Login)
                {
					DisplayAlert(StringResources.errorLogin, sender as string, "OK");
					// The login layout is rebuilt only if no entries exist, which is the
					// auto-login case from the startup panel. A failed manual login keeps what the
					// user typed.
					if(entryUsername == null || entryPassword == null)
						CreateLayoutLogin();
                }
                else if (e == UrlPokerSquares.NewUser)
                {
					DisplayAlert(StringResources.errorLogin, sender as string, "OK");
                }                
			}
			catch (Exception ex)
			{
				SharedHelper.TrackException(ex);
                CreateLayoutLogin();
			}

			IsWorking = false;
		}
		#endregion

		#region Login and other actions
		void PerformLogin(string username, string password)
		{
			#region Prepare login
			DtoLogin dto = new DtoLogin();
			if (username.Contains("@"))
				dto.Email = username.Trim();
			else
				dto.Username = username.Trim();
			dto.Password = password.Trim();
			dto.DeviceType = Device.RuntimePlatform;
			if (!string.IsNullOrEmpty(Globals.PushToken))
				dto.PushToken = Globals.PushToken;
			#endregion

            IsWorking = true;
			webApi.PostDataEncrypted<DroMyGames>(UrlPokerSquares.Login, dto);
		}

		/// <summary>
		/// Always returns true, so the back button never leaves this page. While a request is
		/// running, the first press cancels it and resets the UI; the next press closes the
		/// application.
		/// </summary>
		protected override bool OnBackButtonPressed()
		{
			try
			{
				base.OnBackButtonPressed();

		        if (IsWorking)
                {
					IsWorking = false;
					// The cancel happens only when WebApi reports a request in flight. IsWorking
					// is cleared either way, so a result that arrives later still runs its event
					// handler.
					if (webApi.IsRunning)
						webApi.CancelPendingRequests();

					return true;
                }
				
				DependencyService.Get<ICrossOsHelper>().CloseApplication();

				return true;
			}
			catch (Exception ex)
			{
				SharedHelper.TrackException(ex);
				return true;
			}
		}
		#endregion

		#region Diffrent layouts
        /// <summary>
        /// Shows the title, icon and the lblInfo status label while settings load and the
        /// connection is checked. It creates no entries or buttons.
        /// </summary>
        public void CreateLayoutStartup()
        {
            slMainContent.Children.Clear();
            slMainContent.Children.Add(new Label()
            {
				Text = StringResources.ApplicationName,
                TextColor = Color.White,
                FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
                FontAttributes = FontAttributes.Bold,
                HorizontalTextAlignment = TextAlignment.Center,
                Margin = new Thickness(5, 10, 5, 0)
            });
            slMainContent.Children.Add(new Image()
            {
                Source = Classes.ImageHelper.GetImage("Icon256.png"),
                Aspect = Aspect.AspectFit,
                HorizontalOptions = LayoutOptions.Center,
                Margin = new Thickness(5, 30, 5, 0)
            });

            lblInfo = new Label()
            {
                TextColor = Color.White,
                FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
                FontAttributes = FontAttributes.None,
                HorizontalTextAlignment = TextAlignment.Center,
                Margin = new Thickness(5, 30, 5, 0)                
            };
            slMainContent.Children.Add(lblInfo);

        }

		/// <summary>
		/// Rebuilds the login form from scratch, so the entries and buttons are new objects and
		/// earlier input is lost. The empty label at the end expands and adds margin below the
		/// controls.
		/// </summary>
		public void CreateLayoutLogin()
		{
			slMainContent.Children.Clear();

			slMainContent.Children.Add(new Label()
			{
				Text = StringResources.ApplicationName,
				TextColor = Color.White,
				FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
                FontAttributes = FontAttributes.Bold,
				HorizontalTextAlignment = TextAlignment.Center
			});

            slMainContent.Children.Add(new Image()
            {
                Source = Classes.ImageHelper.GetImage("Icon256.png"),
                Aspect = Aspect.AspectFit,
                HorizontalOptions = LayoutOptions.Center,
                Margin = new Thickness(5, 10, 5, 0)
            });

			var lbl = new Label()
			{
				Text = StringResources.lblUsernameEmail,
				TextColor = Color.White,
				FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
				FontAttributes = FontAttributes.Bold,
				HorizontalTextAlignment = TextAlignment.Start
			};
			slMainContent.Children.Add(lbl);
			// This username entry sets no text or background colour, unlike the password entry
			// below and the entries of the other layouts.
			entryUsername = new Entry()
			{
				Placeholder = StringResources.lblUsernameEmail.Replace(":", ""),
				HorizontalOptions = LayoutOptions.Fill
			};
			slMainContent.Children.Add(entryUsername);

			lbl = new Label()
			{
				Text = StringResources.lblPassword,
				TextColor = Color.White,
				FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
				FontAttributes = FontAttributes.Bold,
				HorizontalTextAlignment = TextAlignment.Start,
                Margin = new Thickness(0,5,0,0)
			};
			slMainContent.Children.Add(lbl);
			entryPassword = new Entry()
			{
				Placeholder = StringResources.lblPassword.Replace(":", ""),
				IsPassword = true,
				TextColor = Color.Black,
				BackgroundColor = Color.White,
				HorizontalOptions = LayoutOptions.Fill
			};
			slMainContent.Children.Add(entryPassword);

			btnLogin = new Button()
			{
				Text = StringResources.btnLogin,
				TextColor = Color.White,
				FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
				FontAttributes = FontAttributes.Bold,
				HorizontalOptions = LayoutOptions.FillAndExpand,
                Margin = new Thickness(0, 10, 0, 0)
			};
			btnLogin.Clicked += BtnLogin_Clicked;
			slMainContent.Children.Add(btnLogin);

			btnCreateNewUser = new Button()
			{
				Text = StringResources.btnCreateNewUser,
				TextColor = Color.White,
				FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
                BackgroundColor = Color.FromHex("00000000"),
				FontAttributes = FontAttributes.Italic,
                HorizontalOptions = LayoutOptions.Center,
				VerticalOptions = LayoutOptions.Center
			};
			btnCreateNewUser.Clicked += BtnShowNewUser_Clicked;
			slMainContent.Children.Add(btnCreateNewUser);

			btnForgotPassword = new Button()
			{
				Text = StringResources.btnForgotPassword,
				TextColor = Color.White,
				FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
				BackgroundColor = Color.FromHex("00000000"),
				FontAttributes = FontAttributes.Italic,
				HorizontalOptions = LayoutOptions.Center,
				VerticalOptions = LayoutOptions.Center
			};
			btnForgotPassword.Clicked += BtnShowForgotPassword_Clicked;
			slMainContent.Children.Add(btnForgotPassword);

			slMainContent.Children.Add(new Label() { VerticalOptions = LayoutOptions.StartAndExpand, Margin = new Thickness(0, 40, 0, 40) });
		}

		/// <summary>
		/// Replaces only entryUsername and btnShowLogin. entryPassword and the other button fields
		/// keep whatever earlier layouts assigned.
		/// </summary>
		public void CreateLayoutForgotPassword()
		{
			slMainContent.Children.Clear();

			slMainContent.Children.Add(new Label()
			{
				Text = StringResources.ApplicationName,
				TextColor = Color.White,
				FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
				FontAttributes = FontAttributes.Bold,
				HorizontalTextAlignment = TextAlignment.Center,
			});

			slMainContent.Children.Add(new Image()
			{
				Source = Classes.ImageHelper.GetImage("Icon256.png"),
				Aspect = Aspect.AspectFit,
				HorizontalOptions = LayoutOptions.Center,
				Margin = new Thickness(5, 10, 5, 0)
			});

			var lbl = new Label()
			{
				Text = StringResources.lblUsernameEmail,
				TextColor = Color.White,
				FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
				FontAttributes = FontAttributes.Bold,
				HorizontalTextAlignment = TextAlignment.Start
			};
			slMainContent.Children.Add(lbl);
			entryUsername = new Entry()
			{
				Placeholder = StringResources.lblUsernameEmail.Replace(":", ""),
				TextColor = Color.Black,
				BackgroundColor = Color.White,
				HorizontalOptions = LayoutOptions.Fill
			};
			slMainContent.Children.Add(entryUsername);

			var btn = new Button()
			{
				Text = StringResources.btnSendPasswordMail,
				TextColor = Color.White,
				FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
				FontAttributes = FontAttributes.Bold,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Margin = new Thickness(0, 10, 0, 0)
			};
			btn.Clicked += BtnForgotPassword_Clicked;
			slMainContent.Children.Add(btn);

			btnShowLogin = new Button()
			{
				Text = StringResources.btnBack,
				TextColor = Color.White,
				FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
				BackgroundColor = Color.FromHex("00000000"),
				FontAttributes = FontAttributes.Italic,
				HorizontalOptions = LayoutOptions.CenterAndExpand
			};
			btnShowLogin.Clicked += BtnShowLogin_Clicked;
			slMainContent.Children.Add(btnShowLogin);


            slMainContent.Children.Add(new Label() { VerticalOptions = LayoutOptions.StartAndExpand, Margin = new Thickness(0, 40, 0, 40) });
		}

		/// <summary>
		/// The chooser shown after the connection check: one button to open the login form and one
		/// to open the registration form. It creates no entries.
		/// </summary>
		public void CreateLayoutLoginCreate()
		{
            // On UWP the existing children are hidden and the new controls are appended after
            // them. On other platforms the stack is cleared first.
            if (Device.RuntimePlatform == Device.UWP)
            {
                foreach (var element in slMainContent.Children)
                    element.IsVisible = false;
            }
            else
            {
                slMainContent.Children.Clear();
            }

			slMainContent.Children.Add(new Label()
			{
				Text = StringResources.ApplicationName,
				TextColor = Color.White,
				FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
				FontAttributes = FontAttributes.Bold,
				HorizontalTextAlignment = TextAlignment.Center,
			});

			slMainContent.Children.Add(new Image()
			{
				Source = Classes.ImageHelper.GetImage("Icon256.png"),
				Aspect = Aspect.AspectFit,
				HorizontalOptions = LayoutOptions.Center,
				Margin = new Thickness(5, 10, 5, 0)
			});

            btnShowLogin = new Button()
            {
                Text = StringResources.btnLogin + " " + StringResources.FirstLayoutExistingUser,
                TextColor = Color.White,
                FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
                HorizontalOptions = LayoutOptions.Fill,
            };
            btnShowLogin.Clicked += BtnShowLogin_Clicked;
            slMainContent.Children.Add(btnShowLogin);

			btnCreateNewUser = new Button()
			{
				Text = StringResources.btnCreateNewUser,
				TextColor = Color.White,
				FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
				HorizontalOptions = LayoutOptions.Fill,
			};
			btnCreateNewUser.Clicked += BtnShowNewUser_Clicked;
			slMainContent.Children.Add(btnCreateNewUser);
        }

		void BtnShowNewUser_Clicked(object sender, EventArgs e)
		{
			try
			{
				CreateLayoutNewUser();
			}
			catch (Exception ex)
			{
				SharedHelper.TrackException(ex);
			}
		}

		void BtnShowForgotPassword_Clicked(object sender, EventArgs e)
		{
			try
			{
				CreateLayoutForgotPassword();
			}
			catch (Exception ex)
			{
				SharedHelper.TrackException(ex);
			}
		}

		/// <summary>
		/// Validates the login form before calling PerformLogin. The buttons are disabled first and
		/// re-enabled only when validation throws. On success they stay disabled until IsWorking is
		/// cleared by a web API event.
		/// </summary>
		void BtnLogin_Clicked(object sender, EventArgs e)
		{
			try
			{
                EnableButtons(false);

				if (string.IsNullOrWhiteSpace(entryUsername.Text))
					throw new ArgumentException(StringResources.errorCompleteAllFields);
				if (string.IsNullOrWhiteSpace(entryPassword.Text))
                    throw new ArgumentException(StringResources.errorCompleteAllFields);
				// Lengths are measured after trimming, so the password must have 6 to 50
				// characters: "12345" fails with errorPasswordLength and "123456" passes.
				if (entryPassword.Text.Trim().Length < 6)
                    throw new ArgumentException(StringResources.errorPasswordLength);
				if (entryPassword.Text.Trim().Length > 50)
					throw new ArgumentException(StringResources.errorPasswordToLong);

				if (string.IsNullOrWhiteSpace(entryUsername.Text))
					throw new ArgumentException(StringResources.errorUsernameLength);
				// The username or email must have 2 to 50 characters after trimming, so "a" fails
				// and "ab" passes.
				if (entryUsername.Text.Trim().Length < 2)
					throw new ArgumentException(StringResources.errorUsernameLength);
                if (entryUsername.Text.Trim().Length > 50)
					throw new ArgumentException(StringResources.errorUsernameToLong);

				#region Make login
				PerformLogin(entryUsername.Text, entryPassword.Text);
                #endregion
            }
			catch (ArgumentException ex)
			{
				DisplayAlert(StringResources.errorLogin, ex.Message, "OK");
                EnableButtons(true);
            }
			catch (Exception ex)
			{
				// Unexpected errors are shown to the user instead of being tracked, unlike the
				// other handlers.
				DisplayAlert(StringResources.errorLogin, ex.Message, "OK");
                EnableButtons(true);
            }
		}

		/// <summary>
		/// Rebuilds the registration form and creates the only entryEmail and entryPassword2 that
		/// BtnNewUser_Clicked reads.
		/// </summary>
		public void CreateLayoutNewUser()
		{
			slMainContent.Children.Clear();

			slMainContent.Children.Add(new Label()
			{
				Text = StringResources.ApplicationName,
				TextColor = Color.White,
				FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
				FontAttributes = FontAttributes.Bold,
				HorizontalTextAlignment = TextAlignment.Center
			});

			slMainContent.Children.Add(new Image()
			{
				Source = Classes.ImageHelper.GetImage("Icon256.png"),
                Aspect = Aspect.AspectFit,
				HorizontalOptions = LayoutOptions.Center,
				Margin = new Thickness(5, 10, 5, 0)
			});

			var lbl = new Label()
			{
				Text = StringResources.lblUsername,
				TextColor = Color.White,
				FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
				FontAttributes = FontAttributes.Bold,
				HorizontalTextAlignment = TextAlignment.Start
			};
			slMainContent.Children.Add(lbl);
			entryUsername = new Entry()
			{
				Placeholder = StringResources.lblUsername.Replace(":", ""),
				TextColor = Color.Black,
				BackgroundColor = Color.White,
				HorizontalOptions = LayoutOptions.Fill
			};
			slMainContent.Children.Add(entryUsername);

			lbl = new Label()
			{
				Text = StringResources.lblEmail,
				TextColor = Color.White,
				FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
				FontAttributes = FontAttributes.Bold,
				HorizontalTextAlignment = TextAlignment.Start,
				Margin = new Thickness(0, 5, 0, 0)
			};
			slMainContent.Children.Add(lbl);
			entryEmail = new Entry()
			{
				Placeholder = StringResources.lblEmail.Replace(":", ""),
				TextColor = Color.Black,
				BackgroundColor = Color.White,
				HorizontalOptions = LayoutOptions.Fill
			};
			slMainContent.Children.Add(entryEmail);

			lbl = new Label()
			{
				Text = StringResources.lblPassword,
				TextColor = Color.White,
				FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
				FontAttributes = FontAttributes.Bold,
				HorizontalTextAlignment = TextAlignment.Start,
                Margin = new Thickness(0, 5, 0, 0)
			};
			slMainContent.Children.Add(lbl);
			entryPassword = new Entry()
			{
				Placeholder = StringResources.lblPassword.Replace(":", ""),
				IsPassword = true,
				TextColor = Color.Black,
				BackgroundColor = Color.White,
				HorizontalOptions = LayoutOptions.Fill
			};
			slMainContent.Children.Add(entryPassword);

			lbl = new Label()
			{
				Text = StringResources.lblPassword2,
				TextColor = Color.White,
				FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
				FontAttributes = FontAttributes.Bold,
				HorizontalTextAlignment = TextAlignment.Start,
                Margin = new Thickness(0, 5, 0, 0)
			};
			slMainContent.Children.Add(lbl);
			entryPassword2 = new Entry()
			{
				Placeholder = StringResources.lblPassword2.Replace(":", ""),
				IsPassword = true,
				TextColor = Color.Black,
				BackgroundColor = Color.White,
				HorizontalOptions = LayoutOptions.Fill
			};
			slMainContent.Children.Add(entryPassword2);

			btnNewUser = new Button()
			{
				Text = StringResources.btnCreateNewUser,
				TextColor = Color.White,
				FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
				FontAttributes = FontAttributes.Bold,
				HorizontalOptions = LayoutOptions.FillAndExpand,
                Margin = new Thickness(0, 10, 0, 0)
			};
			btnNewUser.Clicked += BtnNewUser_Clicked;
			slMainContent.Children.Add(btnNewUser);
			
			btnShowLogin = new Button()
			{
				Text = StringResources.btnBack,
				TextColor = Color.White,
				FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
				BackgroundColor = Color.FromHex("00000000"),
				FontAttributes = FontAttributes.Italic,
				HorizontalOptions = LayoutOptions.CenterAndExpand
			};
			btnShowLogin.Clicked += BtnShowLogin_Clicked;
            slMainContent.Children.Add(btnShowLogin);

            
            slMainContent.Children.Add(new Label(){VerticalOptions = LayoutOptions.StartAndExpand, Margin = new Thickness(0,40,0,40)});
		}

		void BtnShowLogin_Clicked(object sender, EventArgs e)
		{
			try
			{
				CreateLayoutLogin();
			}
			catch (Exception ex)
			{
				SharedHelper.TrackException(ex);
			}
		}

		/// <summary>
		/// Requests a password mail for the text in entryUsername, which is sent as Email if it
		/// contains "@" and as Username otherwise. The reply arrives in WebApi_Completed under
		/// UrlPokerSquares.ForgotPassword.
		/// </summary>
		void BtnForgotPassword_Clicked(object sender, EventArgs e)
		{
			try
			{
				EnableButtons(false);

				if (string.IsNullOrWhiteSpace(entryUsername.Text))
					throw new ArgumentException(StringResources.EnterUsernameEmail);
				// The trimmed text needs at least 4 characters: "abc" is rejected and "abcd" is
				// accepted.
				if (entryUsername.Text.Trim().Length <= 3)
					throw new ArgumentException(StringResources.errorUsernameLength);
				
				DtoLogin dto = new DtoLogin();
				if (entryUsername.Text.Contains("@"))
				{
					dto.Email = entryUsername.Text.Trim();
				}
				else
				{
					dto.Username = entryUsername.Text.Trim();
				}

                IsWorking = true;
				webApi.PostDataEncrypted<DroResponse>(UrlPokerSquares.ForgotPassword, dto);
			}
			catch (ArgumentException ex)
			{
				DisplayAlert("", ex.Message, "OK");
                EnableButtons(true);
            }
			catch (Exception ex)
			{
				SharedHelper.TrackException(ex);
                EnableButtons(true);
            }
		}

		/// <summary>
		/// Checks run in this order and the first failure sets the alert text. An empty password
		/// with a filled username and email reports errorPasswordLength before the match check
		/// runs.
		/// </summary>
		void BtnNewUser_Clicked(object sender, EventArgs e)
		{
			try
			{
                EnableButtons(false);

				string password = entryPassword2.Text;
				
				if (string.IsNullOrWhiteSpace(entryUsername.Text))
					throw new ArgumentException(StringResources.errorUsernameLength);
				// Rejecting "@" in a new username means a later login with that name is sent as
				// Username by PerformLogin's "@" test.
				if (entryUsername.Text.Contains("@"))
					throw new ArgumentException(StringResources.errorInvalidUsername);
				if (string.IsNullOrWhiteSpace(entryEmail.Text))
					throw new ArgumentException(StringResources.errorInvalidEmail);
				if (string.IsNullOrWhiteSpace(entryPassword.Text))
					throw new ArgumentException(StringResources.errorPasswordLength);
				// The null-conditional operator makes an empty repeat field compare unequal
				// instead of throwing.
				if (entryPassword.Text.Trim() != entryPassword2.Text?.Trim())
					throw new ArgumentException(StringResources.errorPasswordMatch);
				if (entryPassword.Text.Trim().Length < 6)
					throw new ArgumentException(StringResources.errorPasswordLength);
                if (entryPassword.Text.Trim().Length > 50)
					throw new ArgumentException(StringResources.errorPasswordToLong);

				// The email format is checked only after the password rules pass.
				if (!SharedHelper.ValidateEmailAddress(entryEmail.Text.Trim()))
					throw new ArgumentException(StringResources.errorInvalidEmail);

				// The username needs 4 to 50 trimmed characters, so "abc" fails. The email may be
				// at most 50 characters.
				if (entryUsername.Text.Trim().Length <= 3)
					throw new ArgumentException(StringResources.errorUsernameLength);
                if (entryUsername.Text.Trim().Length > 50)
					throw new ArgumentException(StringResources.errorUsernameToLong);
                if (entryEmail.Text.Trim().Length > 50)
					throw new ArgumentException(StringResources.errorEmailToLong);

				#region Perform new user
				IsWorking = true;

				DtoNewUser dto = new DtoNewUser();
				dto.Username = entryUsername.Text.Trim();
				dto.Email = entryEmail.Text.Trim();
				// The language is sent as the two-letter code of the device's current culture, for
				// example "en".
				dto.Language = CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
				dto.Password = entryPassword.Text.Trim();

				webApi.PostDataEncrypted<DroMyGames>(UrlPokerSquares.NewUser, dto);
				#endregion
			}
			catch (ArgumentException ex)
			{
				DisplayAlert(StringResources.errorNewUser, ex.Message, "OK");
                EnableButtons(true);
            }
            catch (Exception ex)
			{
				SharedHelper.TrackException(ex);
                EnableButtons(true);
            }
		}
		#endregion


		#region Helpers
		/// <summary>
		/// Enables or disables every button field that has ever been assigned. Buttons still null
		/// because their layout was never built are skipped.
		/// </summary>
		void EnableButtons(bool enable)
		{
			if (btnNewUser != null)
				btnNewUser.IsEnabled = enable;

			if (btnLogin != null)
				btnLogin.IsEnabled = enable;

			if (btnCreateNewUser != null)
				btnCreateNewUser.IsEnabled = enable;

			if (btnShowLogin != null)
				btnShowLogin.IsEnabled = enable;
			
			if (btnForgotPassword != null)
				btnForgotPassword.IsEnabled = enable;
		}

        /// <summary>
        /// Has no separate backing field: the running state of ActivityIndicator is the state
        /// itself. Setting true shows and starts the indicator and disables all buttons; setting
        /// false does the reverse.
        /// </summary>
        bool IsWorking
        {
            get { return ActivityIndicator.IsRunning; }
            set 
            { 
                EnableButtons(!value);
                ActivityIndicator.IsVisible = value; 
                ActivityIndicator.IsRunning = value; 
            }
        }
        #endregion
    }
}
