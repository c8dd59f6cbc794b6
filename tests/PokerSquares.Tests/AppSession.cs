using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using com.LanlaTor.PokerSquares;
using com.LanlaTor.PokerSquares.Classes;
using com.LanlaTor.PokerSquares.Droid;
using com.LanlaTor.PokerSquares.Shared.Classes;
using com.LanlaTor.PokerSquares.Shared.DTO;
using FormsPlatform;
using LanlaTor.AppShared.Classes;
using Xunit;

namespace PokerSquares.Tests
{
    /// <summary>
    /// One run of the app as the head starts it, on the phone stand-in against the server
    /// stand-in, driven through the phone's screen.
    /// </summary>
    public sealed class AppSession : IDisposable
    {
        public readonly Phone Phone;

        public static string SettingsFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Settings.dat");

        /// <summary>Starts the app; without keepSettings it starts as on a new phone.</summary>
        public AppSession(bool keepSettings = false)
        {
            TestServer.Start();
            if (!keepSettings)
                File.Delete(SettingsFile);
            Phone = new Phone();
            Phone.Start(MainActivity.CreateApp);
        }

        /// <summary>Starts the app with the user saved, as after an earlier login.</summary>
        public static AppSession LoggedIn(string username, string password = "secret1")
        {
            File.Delete(SettingsFile);
            var settings = Settings.Load();
            settings.Username = username;
            settings.Password = password;
            settings.Save();
            var session = new AppSession(true);
            session.WaitFor("== MyGames ==");
            return session;
        }

        public void Dispose() => Phone.Quit();

        static WebApi Api() => new WebApi(Globals.BaseAddress, Globals.WebApiPassword, Globals.Salt, Globals.Auth);

        /// <summary>A new user made straight on the server, its name the prefix and a random part; e-mail is name@mail.example.</summary>
        public static (int Id, string Name) NewUser(string prefix = "user", string password = "secret1", bool exactName = false)
        {
            TestServer.Start();
            var name = exactName ? prefix : prefix + Guid.NewGuid().ToString("N").Substring(0, 6);
            var reply = Post<DroMyGames>(UrlPokerSquares.NewUser, new DtoNewUser { Username = name, Email = name + "@mail.example", Password = password });
            return (reply.Id, name);
        }

        public static bool CanLogIn(string username, string password) =>
            Post<DroMyGames>(UrlPokerSquares.Login, new DtoLogin { Username = username, Password = password }).Ok;

        public string Screen() => Phone.Screen();
        public string WaitFor(string text) => Phone.WaitFor(text);
        public string Do(string command) => Phone.Do(command);

        /// <summary>The number of the first interactive element whose line holds the text.</summary>
        public int Find(string text)
        {
            var screen = Phone.Screen();
            foreach (var line in screen.Split('\n').Where(l => l.Contains(text)))
            {
                var match = Regex.Match(line, @"\[(\d+)\] [^\[]*" + Regex.Escape(text));
                if (match.Success)
                    return int.Parse(match.Groups[1].Value);
            }
            throw new InvalidOperationException($"No element '{text}' on:\n{screen}");
        }

        /// <summary>The number of the first interactive element after the line holding the text.</summary>
        public int FindAfter(string text)
        {
            var lines = Phone.Screen().Split('\n');
            var start = Array.FindIndex(lines, l => l.Contains(text));
            var match = lines.Skip(start + 1).Select(l => Regex.Match(l, @"^\[(\d+)\]")).FirstOrDefault(m => m.Success);
            if (start < 0 || match == null)
                throw new InvalidOperationException($"No element after '{text}' on:\n{Phone.Screen()}");
            return int.Parse(match.Groups[1].Value);
        }

        /// <summary>A game against the bot made and played to its end straight on the server.</summary>
        public static int FinishedBotGame(int userId)
        {
            var games = Post<DroMyGames>(UrlPokerSquares.InviteBot, new DtoInviteUser { InviterId = userId, GameType = enumPokerSquaresGameType.Classic });
            var gameId = games.Games.Max(g => g.Id);
            while (true)
            {
                var game = Post<DroPokerSquaresGame>(UrlPokerSquares.GetGame, new DtoGetGame { UserId = userId, GameId = gameId });
                if (game.GameStatus == GameStatus.Completed)
                    return gameId;
                int cell = Enumerable.Range(0, 25).First(i => !game.MyTable.CardAt(i % 5, i / 5));
                Post<DroPokerSquaresGame>(UrlPokerSquares.MakeMove, new DtoPokerSquaresMove { UserId = userId, GameId = gameId, PosX = cell % 5, PosY = cell / 5, CardCode = game.NextCard.Code });
            }
        }

        /// <summary>One request straight to the server, as another player's app would send it.</summary>
        public static T Post<T>(string route, object dto) => Api().PostDataEncAsync<T>(route, dto).GetAwaiter().GetResult();

        /// <summary>Pairs off games left waiting for a random opponent, so the next request waits.</summary>
        public static void DrainWaiting(enumPokerSquaresGameType type)
        {
            while (true)
            {
                var user = NewUser("drain");
                var games = Post<DroMyGames>(UrlPokerSquares.NewGameRequest, new DtoNewGame { UserId = user.Id, GameType = type });
                if (games.Games.Single().GameStatus == GameStatus.WaitingForOpponent)
                {
                    Post<DroMyGames>(UrlPokerSquares.NewGameRequest, new DtoNewGame { UserId = NewUser("drain").Id, GameType = type });
                    return;
                }
            }
        }

        /// <summary>The user's newest game as the server gives it.</summary>
        public static DroPokerSquaresGame GetGame(int userId)
        {
            var games = Post<DroMyGames>(UrlPokerSquares.MyGames, new DtoMyGames { UserId = userId });
            return Post<DroPokerSquaresGame>(UrlPokerSquares.GetGame, new DtoGetGame { UserId = userId, GameId = games.Games.Max(g => g.Id) });
        }

        public string Tap(string text) => Do("tap " + Find(text));

        /// <summary>Taps the button while the server holds its request, then presses back, which must stop the spinner; gives the screen after back.</summary>
        public string BackDuringRequest(string button)
        {
            string screen = null;
            TestServer.Holding(() =>
            {
                Assert.Contains("(working...)", Tap(button));
                screen = Do("back");
            });
            Assert.DoesNotContain("(working...)", screen);
            return screen;
        }
        public string Type(string placeholder, string text) => Do($"{Find(placeholder + ":")} {text}");

        public string Choose(string choice)
        {
            var match = Regex.Match(Phone.Screen(), @"choose (\d+): " + Regex.Escape(choice) + @"\r?\n");
            if (!match.Success)
                throw new InvalidOperationException($"No choice '{choice}' on:\n{Phone.Screen()}");
            return Do("choose " + match.Groups[1].Value);
        }
    }
}
