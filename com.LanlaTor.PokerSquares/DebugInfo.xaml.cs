/*
 * Builds a diagnostics page entirely in code: a back image that pops the navigation stack, and a
 * scrollable column showing the app version and build, the screen size and density, the card size,
 * and the push token in an entry. The column also holds three buttons and a list bound to the
 * shared log items. The constructor loads the XAML first and then calls CreateLayout, which wraps
 * the finished layout through Helper.CreateMainContent and assigns it to Content. Most values come
 * from Globals and are read once, while the page is built.
 */
using com.LanlaTor.PokerSquares.Classes;
using com.LanlaTor.PokerSquares.Shared.Classes;
using System;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace com.LanlaTor.PokerSquares
{
    public partial class DebugInfo : ContentPage
    {
        public DebugInfo()
        {
            // Runs before CreateLayout, so any Content the XAML markup set is replaced when
            // CreateLayout assigns Content at its end.
            InitializeComponent();

            CreateLayout();
        }

        /// <summary>
        /// The outer layout stacks the back image above the scroll view, so the back control stays
        /// in place while the details scroll beneath it.
        /// </summary>
        public void CreateLayout()
        {
            StackLayout mainTempLayout;
            // Its horizontal margin of 5 adds to the inner layout's margin of 5, so the scrolled
            // content sits 10 units in from each side.
            mainTempLayout = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.Fill,
                HorizontalOptions = LayoutOptions.Fill,
                Margin = new Thickness(5, 0, 5, 0)
            };

            // A fixed 32x32 size with AspectFit scales the icon without distortion, and Start
            // keeps it left-aligned instead of stretched across the row.
            Image imgBack = new Image
            {
                Source = ImageHelper.GetImage("back.png"),
                WidthRequest = 32,
                HeightRequest = 32,
                Aspect = Aspect.AspectFit,
                HorizontalOptions = LayoutOptions.Start
            };
            mainTempLayout.Children.Add(imgBack);

            imgBack.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(() =>
                {
                    try
                    {
                        // The returned task is discarded, so only exceptions thrown while starting
                        // the pop reach the catch block below.
                        _ = Navigation.PopAsync();
                    }
                    catch (Exception ex)
                    {
                        // Exceptions are reported through SharedHelper instead of being rethrown,
                        // so a failed back tap leaves the user on this page.
                        SharedHelper.TrackException(ex);
                    }
                    return;
                })
            });
            // Fill lets the scroll view take the space left under the back image.
            ScrollView scrollViewMainContent = new ScrollView
            {
                VerticalOptions = LayoutOptions.Fill,
                HorizontalOptions = LayoutOptions.Fill
            };
            mainTempLayout.Children.Add(scrollViewMainContent);

            // StartAndExpand keeps the rows packed at the top of the scroll area instead of
            // spreading them over its height.
            StackLayout mainContentGameLayout = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.Fill,
                Margin = new Thickness(5, 0, 5, 0)
            };
            scrollViewMainContent.Content = mainContentGameLayout;

            // Each value is shown as a pair of labels: a bold Medium heading followed by a plain
            // Small value label.
            mainContentGameLayout.Children.Add(new Label
            {
                Text = "Version:",
                TextColor = Color.White,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                FontAttributes = FontAttributes.Bold,
                HorizontalTextAlignment = TextAlignment.Start
            });
            
            // Reads the platform version and build strings through Xamarin.Essentials, for example
            // "1.2 (45)".
            mainContentGameLayout.Children.Add(new Label
            {
                Text = $"{AppInfo.VersionString} ({AppInfo.BuildString})",
                TextColor = Color.White,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                FontAttributes = FontAttributes.None,
                HorizontalTextAlignment = TextAlignment.Start
            });

            mainContentGameLayout.Children.Add(new Label
            {
                Text = "Screen resolution (WxH) - Desity:",
                TextColor = Color.White,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                FontAttributes = FontAttributes.Bold,
                HorizontalTextAlignment = TextAlignment.Start
            });

            // These are plain interpolated strings, not bindings, so later changes to the Globals
            // values only show once the page is rebuilt.
            mainContentGameLayout.Children.Add(new Label
            {
                Text = $"{Globals.ScreenWidth}x{Globals.ScreenHeight} - {Globals.ScreenDensity}",
                TextColor = Color.White,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                FontAttributes = FontAttributes.None,
                HorizontalTextAlignment = TextAlignment.Start
            });

            mainContentGameLayout.Children.Add(new Label
            {
                Text = "Cardsize:",
                TextColor = Color.White,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                FontAttributes = FontAttributes.Bold,
                HorizontalTextAlignment = TextAlignment.Start
            });

            mainContentGameLayout.Children.Add(new Label
            {
                Text = $"{Globals.CardSize}",
                TextColor = Color.White,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                FontAttributes = FontAttributes.None,
                HorizontalTextAlignment = TextAlignment.Start
            });

            mainContentGameLayout.Children.Add(new Label
            {
                Text = "Device token:",
                TextColor = Color.White,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                FontAttributes = FontAttributes.Bold,
                HorizontalTextAlignment = TextAlignment.Start
            });

            // An Entry is used so the token can be selected and copied. Its text is assigned once
            // and not bound, so edits never change Globals.PushToken. A null token is shown as an
            // empty field.
            mainContentGameLayout.Children.Add(new Entry
            {
                Text = Globals.PushToken ?? "",
                TextColor = Color.Black,
                BackgroundColor = Color.White,
                HorizontalOptions = LayoutOptions.Fill
            });

            Button btnRegister = new Button
            {
                Text = "Register",
                TextColor = Color.White,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.Fill
            };
            // Handlers are attached by event subscription rather than by commands, unlike the back
            // image.
            btnRegister.Clicked += btnRegister_Clicked;
            mainContentGameLayout.Children.Add(btnRegister);

            Button btnUnRegister = new Button
            {
                Text = "UnRegister",
                TextColor = Color.White,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.Fill
            };
            btnUnRegister.Clicked += btnUnRegister_Clicked;
            mainContentGameLayout.Children.Add(btnUnRegister);

            Button btnInit = new Button
            {
                Text = "Initialize",
                TextColor = Color.White,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.Fill
            };
            btnInit.Clicked += btnOnNotifyInitialize_Clicked;
            mainContentGameLayout.Children.Add(btnInit);

            mainContentGameLayout.Children.Add(new Label
            {
                Text = "Log info:",
                TextColor = Color.White,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                FontAttributes = FontAttributes.Bold,
                HorizontalTextAlignment = TextAlignment.Start
            });

            // The list is given Globals.Log.LogItems itself as its source. New log entries appear
            // while the page is open only if that collection raises change notifications.
            mainContentGameLayout.Children.Add(new ListView
            {
                BackgroundColor = Color.White,
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.StartAndExpand,
                HasUnevenRows = true,
                ItemsSource = Globals.Log.LogItems,
                ItemTemplate = new DataTemplate(() =>
                {
                    Label locationLabel = new Label
                    {
                        TextColor = Color.Black,
                        FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                        FontAttributes = FontAttributes.Bold
                    };
                    // Binds to a property named Location on each log item. In Xamarin.Forms a
                    // misspelled property name shows an empty label rather than throwing.
                    locationLabel.SetBinding(Label.TextProperty, "Location");

                    Label labelMessage = new Label
                    {
                        TextColor = Color.Black,
                        FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                        FontAttributes = FontAttributes.None,
                    };
                    labelMessage.SetBinding(Label.TextProperty, "Message");

                    Label labelDateTime = new Label
                    {
                        TextColor = Color.Black,
                        FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)),
                        FontAttributes = FontAttributes.None,
                        VerticalOptions = LayoutOptions.StartAndExpand,
                        HorizontalOptions = LayoutOptions.StartAndExpand
                    };
                    // DateTime is displayed with the default string conversion, because no
                    // StringFormat is set on the binding.
                    labelDateTime.SetBinding(Label.TextProperty, "DateTime");

                    // A ViewCell is required because ListView templates must produce cells, not
                    // bare views.
                    ViewCell cvlistItem = new ViewCell();

                    // The vertical padding of 5 separates the location, message and time groups of
                    // adjacent rows.
                    StackLayout stackListItem = new StackLayout
                    {
                        Padding = new Thickness(0, 5),
                        Orientation = StackOrientation.Vertical,
                        VerticalOptions = LayoutOptions.StartAndExpand,
                        HorizontalOptions = LayoutOptions.StartAndExpand
                    };

                    stackListItem.Children.Add(locationLabel);
                    stackListItem.Children.Add(labelMessage);
                    stackListItem.Children.Add(labelDateTime);

                    cvlistItem.View = stackListItem;
                    return cvlistItem;
                })
            });

            // Content is set last, after the whole layout is built, and goes through
            // Helper.CreateMainContent rather than being assigned directly.
            Content = Helper.CreateMainContent(mainTempLayout);
        }

        private void btnOnNotifyInitialize_Clicked(object sender, EventArgs e)
        {
        }
        void btnRegister_Clicked(object sender, EventArgs e)
        {
        }

        private void btnUnRegister_Clicked(object sender, EventArgs e)
        {
        }
    }
}
