/*
 * Lets a player search other users by name and invite one to a game of the type given to the
 * constructor. Typing posts an encrypted search; the shared WebApi then raises Completed or Failed
 * with the request URL as the event string, and the handlers branch on that URL to rebuild the
 * result list or finish an invitation. Tapping a listed name asks for confirmation and posts the
 * invite. The activity indicator serves as the busy flag: it blocks new searches, and while it
 * runs, back actions cancel the request instead of leaving the page.
 */
using com.LanlaTor.PokerSquares.Classes;
using com.LanlaTor.PokerSquares.Shared.Classes;
using com.LanlaTor.PokerSquares.Shared.DTO;
using LanlaTor.AppShared.Classes;
using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace com.LanlaTor.PokerSquares
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class InviteSearchPage : ContentPage
	{
		/// <summary>
		/// One instance serves every request, so its Completed and Failed handlers tell responses
		/// apart only by the URL string they receive.
		/// </summary>
		private WebApi webApi;
		/// <summary>
		/// Sent unchanged with each invite.
		/// </summary>
		private enumPokerSquaresGameType Gametype;
		
		public InviteSearchPage (enumPokerSquaresGameType gametype)
		{
			InitializeComponent ();
			Gametype = gametype;
			NavigationPage.SetHasNavigationBar(this, false);
			imgBackground.Source = ImageHelper.GetImage("Background.jpg");
			webApi = new WebApi(Globals.BaseAddress, Globals.WebApiPassword, Globals.Salt, Globals.Auth);
			webApi.Completed += WebApi_Completed;
			webApi.Failed += WebApi_Failed;
			entryUsername.TextChanged += EntryUsername_TextChanged;
		}

		private void EntryUsername_TextChanged(object sender, TextChangedEventArgs e)
		{
			try
			{
				// No search starts while any request is running, and text typed meanwhile is not
				// re-sent later. Length is checked before trimming: "ab" sends nothing, while "ab
				// " passes and sends "ab".
				if (ActivityIndicator.IsRunning || e.NewTextValue.Length < 3)
				{
					return;
				}
				IsWorking = true;
				DeoBase item = new DeoBase()
				{
					Message = e.NewTextValue.Trim(),
					Authentication = Globals.Auth
				};
				webApi.PostDataEncrypted<DroSearchUserResult>(UrlPokerSquares.SearchUsers, item);
			}
			catch
			{
			}
		}

		/// <summary>
		/// The busy state exists only in the indicator; setting it shows or hides the indicator and
		/// starts or stops it together.
		/// </summary>
		private bool IsWorking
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
				// While busy, a tap only cancels and clears the busy state; a second tap then
				// leaves the page.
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

		void WebApi_Completed(object sender, string e)
		{
			try
			{
				// Cleared before branching, so any completed request lets searching resume.
				IsWorking = false;

				if (e == UrlPokerSquares.CheckConnection)
				{
					// For the connection check the sender is the raw response text, and anything
					// containing "ok" in any case counts as success.
					if (!((string)sender).ToLower().Contains("ok"))
					{
						DisplayAlert(StringResources.errorServerConnection, "", "OK");
					}
				}
				else if (e == UrlPokerSquares.SearchUsers)
				{
					DroSearchUserResult searchResult = (DroSearchUserResult)sender;
					// Old results are removed on every search reply, including a failed one, which
					// shows the server message instead.
					slUsers.Children.Clear();
					if (searchResult.Ok)
					{
						foreach (DeoUserInfo user in searchResult.Users)
						{
							// A separator goes before each row but the first, so three users give
							// two white lines.
							if (slUsers.Children.Any())
							{
								slUsers.Children.Add(new BoxView()
								{
									HorizontalOptions = LayoutOptions.Fill,
									HeightRequest = 2,
									Color = Color.White,
								});
							}

							StackLayout sl = new StackLayout()
							{
								Orientation = StackOrientation.Horizontal,
								VerticalOptions = LayoutOptions.Center,
								HorizontalOptions = LayoutOptions.Fill,
								Margin = new Thickness(5, 5, 5, 0),
							};

							Image image = new Image()
							{
								HeightRequest = 32,
								WidthRequest = 32,
								Aspect = Aspect.AspectFit,
								HorizontalOptions = LayoutOptions.Start,
								VerticalOptions = LayoutOptions.Center
							};

							// Users without an image keep an empty 32x32 slot so names stay
							// aligned; the URL is relative to the image base address and cached
							// for five days.
							if (!String.IsNullOrWhiteSpace(user.ImageUrl))
							{
								image.Source = new UriImageSource()
								{
									Uri = new Uri(Globals.ImgBaseAddress + user.ImageUrl),
									CachingEnabled = true,
									CacheValidity = new TimeSpan(5, 0, 0, 0)
								};
							}
							sl.Children.Add(image);

							Label lbl = new Label()
							{
								Text = user.Username,
								TextColor = Color.White,
								FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
								FontAttributes = FontAttributes.Bold,
								HorizontalTextAlignment = TextAlignment.Start,
								HorizontalOptions = LayoutOptions.StartAndExpand,
								VerticalOptions = LayoutOptions.Center,
								Margin = new Thickness(5, 0, 0, 0),
							};
							// The row's user travels as the command parameter so User_Tapped knows
							// who was chosen.
							lbl.GestureRecognizers.Add(new TapGestureRecognizer
							{
								Command = new Command(User_Tapped),
								CommandParameter = user
							});
							sl.Children.Add(lbl);

							slUsers.Children.Add(sl);
						}
					}
					else
					{
						slUsers.Children.Add(new Label()
						{
							Text = searchResult.Message,
							TextColor = Color.White,
							FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
							FontAttributes = FontAttributes.Italic,
							HorizontalTextAlignment = TextAlignment.Start,
							Margin = new Thickness(0, 5, 0, 0),
						});
					}
				}
				else if (e == UrlPokerSquares.InviteUser)
				{
					DroMyGames myGames = (DroMyGames)sender;
					if (myGames.Ok)
					{
						// The reply carries the updated game list, stored globally before the page
						// closes.
						Globals.MyGames = myGames;
						DisplayAlert(StringResources.MenuInvitation.Replace(":", ""), myGames.Message, "OK");
						Navigation.PopAsync();
					}
					else
					{
						DisplayAlert("", myGames.Message, "OK");
					}
				}
			}
			catch (Exception ex)
			{
				SharedHelper.TrackException(ex);
			}
		}

		private async void User_Tapped(object param)
		{
			try
			{
				DeoUserInfo user = (DeoUserInfo)param;
				// "_USER_" in the prompt is replaced by the chosen name.
				if (await DisplayAlert(StringResources.InviteUserToPlay.Replace("_USER_", user.Username), null, StringResources.Yes, StringResources.No))
				{
					IsWorking = true;
					DtoInviteUser inviteUser = new DtoInviteUser
					{
						InviterId = Globals.UserId,
						InvitedId = user.Id,
						GameType = Gametype
					};
					webApi.PostDataEncrypted<DroMyGames>(UrlPokerSquares.InviteUser, inviteUser);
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
				// Cancelled requests report this text and are ignored silently; the early return
				// skips clearing busy, which the cancelling caller already did.
				if ((string)sender== "A task was canceled.")
				{
					return;
				}
				// A failed search shows no alert; it only clears the busy state.
				if (e == UrlPokerSquares.CheckConnection)
				{
					DisplayAlert(StringResources.errorServerConnection, "", "OK");
				}
				else if (e == UrlPokerSquares.InviteUser)
				{
					SharedHelper.TrackException("InviteSearchPage:WebApi_Failed", new string[] { "URL: " + UrlPokerSquares.InviteUser, "Sender: " + sender });
					DisplayAlert("", (string)sender, "OK");
				}
			}
			catch (Exception ex)
			{
				SharedHelper.TrackException(ex);
			}
			// Placed after the try so busy is cleared even when an alert throws.
			IsWorking = false;
		}

		protected override bool OnBackButtonPressed()
		{
			try
			{
				base.OnBackButtonPressed();
				if (IsWorking)
				{
					IsWorking = false;
					if (webApi.IsRunning)
					{
						webApi.CancelPendingRequests();
					}
					// Returning false lets the system navigate back; true consumes the press. So
					// the page stays while a request is running.
					return true;
				}
				else
				{
					return false;
				}
			}
			catch (Exception)
			{
			}
			// Reached only after an exception, which consumes the press and keeps the page open.
			return true;
		}
	}
}
