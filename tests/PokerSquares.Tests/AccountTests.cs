/*
 * Drives the app through AppSession from a fresh start to check the account flows: a saved login,
 * creating a user, logging in, the forgot-password message, settings, user info, password change,
 * the menu pages and what back does. Each case makes its own user, either through
 * AppSession.NewUser or with a name built from a Guid, so cases do not share accounts. The one
 * exception is devuser, which is created only when it cannot log in yet. Screens are read as plain
 * text and checked by substring, and AppSession.CanLogIn checks the server account after the app
 * session is disposed. A second AppSession with keepSettings: true reopens the app on what the
 * first one stored, which is how saved logins and switches are checked.
 */
using System;
using System.IO;
using Xunit;

namespace PokerSquares.Tests
{
    /// <summary>Login, account, menu and statistics, each case run from the start.</summary>
    public class AccountTests
    {
        [Fact]
        public void Start_WithASavedUser_LogsInStraightToMyGames()
        {
            // NewUser creates the account on the server, and LoggedIn starts the app already
            // signed in as that name, so the first page must be MyGames with its welcome hint.
            var user = AppSession.NewUser();
            using (var app = AppSession.LoggedIn(user.Name))
                Assert.Contains("Welcome", app.WaitFor("Tap New game to start a game."));
        }

        /// <summary>
        /// Fills the four fields of the new-user page and submits it, so the caller must already be
        /// on that page. Both password values are taken separately so a caller can pass two
        /// different ones to trigger the mismatch check.
        /// </summary>
        static void FillNewUser(AppSession app, string name, string email, string password, string password2)
        {
            app.Type("Username", name);
            app.Type("E-mail", email);
            app.Type("Password", password);
            app.Type("Repeat password", password2);
            app.Tap("<Create new user>");
        }

        [Fact]
        public void CreateUser_LogsInAndIsSaved()
        {
            // Six hex digits from a fresh Guid keep the name unique from run to run, e.g. "new"
            // plus "3fa9c1" gives "new3fa9c1".
            var name = "new" + Guid.NewGuid().ToString("N").Substring(0, 6);
            using (var app = new AppSession())
            {
                // This tap opens the new-user page from the start screen, and the tap of the same
                // label inside FillNewUser then submits the form.
                app.WaitFor("<Create new user>");
                app.Tap("<Create new user>");
                FillNewUser(app, name, name + "@mail.example", "secret1", "secret1");
                app.WaitFor("Tap New game to start a game.");
            }
            // Checked after the session is disposed, so it tests the server account rather than
            // what the screen showed.
            Assert.True(AppSession.CanLogIn(name, "secret1"));
            // Reaching MyGames with the kept settings and no login step shows that the new login
            // was stored.
            using (var app = new AppSession(keepSettings: true))
                app.WaitFor("== MyGames ==");
        }

        /// <summary>
        /// Each row is one case the page rejects by itself: a repeat that does not match, an e-mail
        /// the page counts as invalid, and a five-character password against the six-character
        /// minimum.
        /// </summary>
        [Theory]
        [InlineData("secret1", "secret2", "user@mail.example", "The passwords do not match")]
        [InlineData("secret1", "secret1", "user@mail", "Invalid e-mail address")]
        [InlineData("short", "short", "user@mail.example", "The password must be at least 6 characters")]
        public void CreateUser_PageChecksShowTheirAlertAndSendNothing(string password, string password2, string email, string alert)
        {
            var name = "bad" + Guid.NewGuid().ToString("N").Substring(0, 6);
            using (var app = new AppSession())
            {
                app.WaitFor("<Create new user>");
                app.Tap("<Create new user>");
                FillNewUser(app, name, email, password, password2);
                // The screen is read at once instead of through WaitFor, because the alert comes
                // from the page itself. The expected text is the prefix "New user error" followed
                // by the row's message.
                Assert.Contains("ALERT: New user error " + alert, app.Screen());
            }
            // The name must not log in afterwards, which shows the rejected form created no
            // account.
            Assert.False(AppSession.CanLogIn(name, password));
        }

        /// <summary>
        /// Goes from the start screen to the login page, fills both fields and returns the screen
        /// after tapping Log in, so the caller can wait for either MyGames or an alert.
        /// </summary>
        static string LogIn(AppSession app, string username, string password)
        {
            app.WaitFor("<Log in as existing user>");
            app.Tap("<Log in as existing user>");
            app.Type("Username or e-mail", username);
            app.Type("Password", password);
            return app.Tap("<Log in>");
        }

        [Fact]
        public void Login_ByUsernameOrEmail_AndAWrongPasswordShowsTheError()
        {
            var user = AppSession.NewUser();
            using (var app = new AppSession())
            {
                // The same account is accepted first by its username and then by its e-mail, which
                // the tests take to be the name plus @mail.example.
                LogIn(app, user.Name, "secret1");
                app.WaitFor("== MyGames ==");
            }
            using (var app = new AppSession())
            {
                LogIn(app, user.Name + "@mail.example", "secret1");
                app.WaitFor("== MyGames ==");
            }
            using (var app = new AppSession())
            {
                // The alert is waited for rather than read at once, because it only appears after
                // the login request returns.
                LogIn(app, user.Name, "wrong12");
                Assert.Contains("ALERT: Login error Invalid username or password", app.WaitFor("ALERT"));
            }
        }

        [Fact]
        public void ForgotPassword_FromLoginAndFromUserInfo_ShowsTheServersMessage()
        {
            var user = AppSession.NewUser();
            using (var app = new AppSession())
            {
                app.WaitFor("<Log in as existing user>");
                app.Tap("<Log in as existing user>");
                app.Tap("<Forgot password>");
                app.Type("Username or e-mail", user.Name);
                app.Tap("<Send password mail>");
                // The message names the address the mail would go to, so it proves that the
                // username was resolved to the account's e-mail.
                Assert.Contains($"would go to {user.Name}@mail.example", app.WaitFor("ALERT"));
            }
            // The same button on the user-info page of a logged-in account must give the same
            // message.
            using (var app = AppSession.LoggedIn(user.Name))
            {
                OpenSettings(app);
                app.Tap("| Username |");
                app.Tap("<Forgot password>");
                Assert.Contains($"would go to {user.Name}@mail.example", app.WaitFor("ALERT"));
            }
        }

        /// <summary>
        /// Opens Settings through the menu and waits for the App Version text that this page shows,
        /// then returns the whole screen.
        /// </summary>
        static string OpenSettings(AppSession app)
        {
            app.Tap("menu.png");
            app.Choose("Settings");
            return app.WaitFor("App Version");
        }

        [Fact]
        public void Settings_ShowsTheAccountSavesTheSwitchesHidesCompletedGames_ThenLogsOut()
        {
            var user = AppSession.NewUser();
            // A finished bot game gives MyGames a Completed games section, which the remove button
            // must later clear.
            AppSession.FinishedBotGame(user.Id);
            using (var app = AppSession.LoggedIn(user.Name))
            {
                app.WaitFor("Completed games");
                OpenSettings(app);
                // The e-mail is waited for separately because the account row may fill in after
                // the page opens.
                Assert.Contains($"| Username | {user.Name} | E-mail | {user.Name}@mail.example", app.WaitFor(user.Name + "@mail.example"));
                Assert.Contains("Password | *******\n", app.Screen());
                Assert.Contains("App Version\n1.0 (1)", app.Screen());
                foreach (var name in new[] { "Vibrate on notifications", "Play sound on notifications", "Autoscroll to player table" })
                    app.Do("toggle " + app.FindAfter(name));
                app.Tap("<Remove completed games!>");
                app.Tap("back.png");
                Assert.DoesNotContain("Completed games", app.WaitFor("== MyGames =="));
            }
            // Reopening with the kept settings checks that the removal and the three switch states
            // were stored.
            using (var app = new AppSession(keepSettings: true))
            {
                app.WaitFor("== MyGames ==");
                Assert.DoesNotContain("Completed games", app.Screen());
                var screen = OpenSettings(app);
                // Splitting on the marker gives one more piece than there are matches, so four
                // pieces mean three switches are off.
                Assert.Equal(3, screen.Split("switch off").Length - 1);
                app.Tap("<Log out>");
                app.Choose("Yes");
                // After logging out, even a session that keeps the settings must start at the
                // create-user screen, which shows the saved login was cleared.
                app.WaitFor("<Create new user>");
            }
            using (var app = new AppSession(keepSettings: true))
                app.WaitFor("<Create new user>");
        }

        [Fact]
        public void UpdateUserInfo_NewNameEmailAndPicture_ShownBackOnSettings()
        {
            var user = AppSession.NewUser();
            // A temporary file with four fixed bytes is handed to the file picker below as the
            // chosen picture.
            var picture = Path.GetTempFileName();
            File.WriteAllBytes(picture, new byte[] { 0x89, 0x50, 0x4E, 0x47 });
            using (var app = AppSession.LoggedIn(user.Name))
            {
                OpenSettings(app);
                app.WaitFor(user.Name + "@mail.example");
                app.Tap("| Username |");
                // Tapping the placeholder picture opens the picker, and the file command answers
                // it with the temp file's path.
                app.Tap("UnknownUser.png");
                app.Do("file " + picture);
                app.Type("Username", user.Name + "x");
                app.Type("E-mail", user.Name + "x@mail.example");
                app.Tap("<Update userinfo>");
                app.Choose("OK");
                // After the update the picture is shown under the user's id with .png, and the row
                // shows the changed name and e-mail.
                Assert.Contains($"[2] {user.Id}.png | Username | {user.Name}x | E-mail | {user.Name}x@mail.example", app.WaitFor("== SettingsPage =="));
            }
            // The renamed account must still log in with its old password.
            Assert.True(AppSession.CanLogIn(user.Name + "x", "secret1"));
            using (var app = AppSession.LoggedIn(user.Name + "x"))
            {
                // While saving, back only cancels the request.
                OpenSettings(app);
                app.WaitFor("x@mail.example");
                app.Tap("| Username |");
                // The screen returned after back must still be the update page.
                Assert.Contains("== UpdateUserInfoPage ==", app.BackDuringRequest("<Update userinfo>"));
            }
        }

        [Fact]
        public void ChangePassword_ChecksItsFieldsThenTheNewPasswordWorks()
        {
            var user = AppSession.NewUser();
            using (var app = AppSession.LoggedIn(user.Name))
            {
                OpenSettings(app);
                // Only the old password is filled in, so the first tap must hit the empty-fields
                // check.
                app.Tap("Password | ");
                app.Type("Old password", "secret1");
                app.Tap("<Change password>");
                Assert.Contains("Please complete all fields", app.Screen());
                app.Choose("OK");
                // The control after the Old password label is the new-password field and the one
                // after that is the repeat field, so they get different values and the second tap
                // hits the mismatch check.
                app.Do($"{app.FindAfter("Old password")} secret2");
                app.Do($"{app.FindAfter("Old password") + 1} secret3");
                app.Tap("<Change password>");
                Assert.Contains("The passwords do not match", app.Screen());
                app.Choose("OK");
                // Making the repeat field match lets the third tap succeed.
                app.Do($"{app.FindAfter("Old password") + 1} secret2");
                app.Tap("<Change password>");
                Assert.Contains("The password has been changed", app.WaitFor("ALERT"));
            }
            // After the change the new password logs in and the old one no longer does.
            Assert.True(AppSession.CanLogIn(user.Name, "secret2"));
            Assert.False(AppSession.CanLogIn(user.Name, "secret1"));
            using (var app = new AppSession(keepSettings: true))
                app.WaitFor("== MyGames ==");
        }

        [Fact]
        public void Menu_HelpTop10StatisticsAndForTheDevUserDebugInfoAndServerStats()
        {
            var user = AppSession.NewUser();
            // The finished game puts the user in the Top 10 lists and makes Statistics count one
            // game.
            AppSession.FinishedBotGame(user.Id);
            using (var app = AppSession.LoggedIn(user.Name))
            {
                app.Tap("menu.png");
                // An ordinary user's menu has no Debug info entry.
                Assert.DoesNotContain("Debug info", app.Screen());
                app.Choose("Help");
                // Help opens outside the app, and the phone records the link it opened, whose path
                // must end in Help.html.
                Assert.Contains(app.Phone.Opened, u => u.AbsolutePath.EndsWith("Help.html"));

                app.Tap("menu.png");
                app.Choose("Top 10");
                app.WaitFor(user.Name);
                // Each list is picked from the menu in turn, and its screen must name the list and
                // include this user.
                foreach (var list in new[] { "Win ratio", "Average scores", "Games played", "Top scores" })
                {
                    app.Tap("menu.png");
                    app.Choose(list);
                    Assert.Contains(list, app.WaitFor(user.Name));
                }
                app.Tap("back.png");

                app.Tap("menu.png");
                app.Choose("Statistics");
                Assert.Contains("Games played:\n1\n", app.WaitFor("Games played:\n1"));
            }

            // devuser is created with its exact name only when it cannot log in yet, so repeated
            // runs reuse the account.
            if (!AppSession.CanLogIn("devuser", "secret1"))
                AppSession.NewUser("devuser", exactName: true);
            using (var app = AppSession.LoggedIn("devuser"))
            {
                app.Tap("menu.png");
                app.Choose("Debug info");
                var screen = app.WaitFor("Log info:");
                Assert.Contains("Version:\n1.0 (1)", screen);
                Assert.Contains("1080x1920 - 3", screen);
                // The push token shown must be the one the push SDK holds.
                Assert.Contains(": " + OneSignalSDK.Xamarin.OneSignal.Default.PushSubscriptionState.pushToken, screen);
                app.Do("back");

                app.Tap("menu.png");
                app.Choose("Server stats");
                // Server stats must list devuser together with its platform.
                app.WaitFor("devuser (Android)");
            }
        }

        [Fact]
        public void Back_OnLoginAndOnMyGames_ClosesTheApp()
        {
            using (var app = new AppSession())
            {
                app.WaitFor("<Create new user>");
                // Back on the start screen closes the app instead of going to another page.
                app.Do("back");
                Assert.True(app.Phone.IsClosed);
            }
            // A real account is used so the login request below is a real request, which back then
            // cancels.
            var user = AppSession.NewUser();
            using (var app = new AppSession())
            {
                // While logging in, back only cancels the request.
                app.WaitFor("<Log in as existing user>");
                app.Tap("<Log in as existing user>");
                app.Type("Username or e-mail", user.Name);
                app.Type("Password", "secret1");
                app.BackDuringRequest("<Log in>");
                // Closing here would mean back left the page instead of only cancelling.
                Assert.False(app.Phone.IsClosed);
            }
            using (var app = AppSession.LoggedIn(user.Name))
            {
                app.WaitFor("Tap New game to start a game.");
                // Back on MyGames also closes the app instead of returning to the login pages.
                app.Do("back");
                Assert.True(app.Phone.IsClosed);
            }
        }
    }
}
