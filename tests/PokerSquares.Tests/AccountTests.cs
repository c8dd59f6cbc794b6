using System;
using System.IO;
using Xunit;

namespace PokerSquares.Tests
{
    /// <summary>The login, account, menu and statistics jobs, each run from the start.</summary>
    public class AccountTests
    {
        [Fact]
        public void Start_WithASavedUser_LogsInStraightToMyGames()
        {
            var user = AppSession.NewUser();
            using (var app = AppSession.LoggedIn(user.Name))
                Assert.Contains("Welcome", app.WaitFor("Tap New game to start a game."));
        }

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
            var name = "new" + Guid.NewGuid().ToString("N").Substring(0, 6);
            using (var app = new AppSession())
            {
                app.WaitFor("<Create new user>");
                app.Tap("<Create new user>");
                FillNewUser(app, name, name + "@mail.example", "secret1", "secret1");
                app.WaitFor("Tap New game to start a game.");
            }
            Assert.True(AppSession.CanLogIn(name, "secret1"));
            using (var app = new AppSession(keepSettings: true))
                app.WaitFor("== MyGames ==");
        }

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
                Assert.Contains("ALERT: New user error " + alert, app.Screen());
            }
            Assert.False(AppSession.CanLogIn(name, password));
        }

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
                Assert.Contains($"would go to {user.Name}@mail.example", app.WaitFor("ALERT"));
            }
            using (var app = AppSession.LoggedIn(user.Name))
            {
                OpenSettings(app);
                app.Tap("| Username |");
                app.Tap("<Forgot password>");
                Assert.Contains($"would go to {user.Name}@mail.example", app.WaitFor("ALERT"));
            }
        }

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
            AppSession.FinishedBotGame(user.Id);
            using (var app = AppSession.LoggedIn(user.Name))
            {
                Assert.Contains("Completed games", app.WaitFor("won!"));
                OpenSettings(app);
                Assert.Contains($"| Username | {user.Name} | E-mail | {user.Name}@mail.example", app.WaitFor(user.Name + "@mail.example"));
                Assert.Contains("Password | *******\n", app.Screen());
                Assert.Contains("App Version\n1.0 (1)", app.Screen());
                foreach (var name in new[] { "Vibrate on notifications", "Play sound on notifications", "Autoscroll to player table" })
                    app.Do("toggle " + app.FindAfter(name));
                app.Tap("<Remove completed games!>");
                app.Tap("back.png");
                Assert.DoesNotContain("Completed games", app.WaitFor("== MyGames =="));
            }
            using (var app = new AppSession(keepSettings: true))
            {
                app.WaitFor("== MyGames ==");
                Assert.DoesNotContain("Completed games", app.Screen());
                var screen = OpenSettings(app);
                Assert.Equal(3, screen.Split("switch off").Length - 1);
                app.Tap("<Log out>");
                app.Choose("Yes");
                app.WaitFor("<Create new user>");
            }
            using (var app = new AppSession(keepSettings: true))
                app.WaitFor("<Create new user>");
        }
    }
}
