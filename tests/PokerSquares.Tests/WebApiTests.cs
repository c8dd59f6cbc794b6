/*
 * Integration tests for the WebApi client against a test server: plain and encrypted GET and POST,
 * the calls wrapped by TestServer.Call, the async variants, event logging and how server-side
 * failures reach the caller. Game routes use an encrypted client built from the Globals password,
 * salt and auth, and the event log uses a plain client. Usernames get a random suffix so that
 * accounts made by different tests do not clash. The failure test walks a full invite, accept and
 * move sequence to reach the turn and cell checks.
 */
using System;
using System.Threading.Tasks;
using com.LanlaTor.PokerSquares;
using com.LanlaTor.PokerSquares.Shared.Classes;
using com.LanlaTor.PokerSquares.Shared.DTO;
using LanlaTor.AppShared.Classes;
using LanlaTor.AppShared.Dto;
using Xunit;

namespace PokerSquares.Tests
{
    public class WebApiTests
    {
        /// <summary>
        /// xUnit creates a new instance for every test, so the server start runs before each one.
        /// </summary>
        public WebApiTests() { TestServer.Start(); }

        static WebApi GameApi() => new WebApi(Globals.BaseAddress, Globals.WebApiPassword, Globals.Salt, Globals.Auth);
        static WebApi EventLogApi() => new WebApi("http://webapi.eventlog.example/EventLog/");
        /// <summary>
        /// Eight hex characters from a new Guid keep names distinct between tests and between
        /// repeated runs.
        /// </summary>
        static string Unique(string name) => name + Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>
        /// Creates an account through the encrypted NewUser route. The email is derived from the
        /// name, so later logins can use either the name or the email.
        /// </summary>
        static async Task<DroMyGames> NewUser(string name, string password = "secret1")
        {
            return await GameApi().PostDataEncAsync<DroMyGames>(UrlPokerSquares.NewUser,
                new DtoNewUser { Username = name, Email = name + "@mail.example", Password = password });
        }

        [Fact]
        public async Task GetData_CompletesWithTheReplyOrFails()
        {
            // Call yields a tuple of whether the call completed, the reply or error text, and the
            // route. A success carries the deserialised reply.
            var ok = await TestServer.Call(GameApi(), api => api.GetData<string>(UrlPokerSquares.CheckConnection));
            Assert.Equal((true, (object)"Ok!", UrlPokerSquares.CheckConnection), ok);
            // An unknown route does not throw: it completes as false with the HTTP reason phrase.
            var missing = await TestServer.Call(GameApi(), api => api.GetData<string>("Missing/Route"));
            Assert.Equal((false, (object)"Not Found", "Missing/Route"), missing);
        }

        [Fact]
        public async Task PostData_CompletesOrFails()
        {
            var entry = new DtoEventLog { Source = "test", Name = "PostData", Message = "hello" };
            // Only completion is checked; the Log route's reply is not examined.
            var ok = await TestServer.Call(EventLogApi(), api => api.PostData<object>("Log", entry));
            Assert.True(ok.Completed);
            var missing = await TestServer.Call(EventLogApi(), api => api.PostData<object>("Missing/Route", entry));
            Assert.Equal((false, (object)"Not Found", "Missing/Route"), missing);
        }

        [Fact]
        public async Task PostDataEncrypted_CompletesWithTheDecryptedReply()
        {
            var name = Unique("enc");
            var result = await TestServer.Call(GameApi(), api => api.PostDataEncrypted<DroMyGames>(UrlPokerSquares.NewUser,
                new DtoNewUser { Username = name, Email = name + "@mail.example", Password = "secret1" }));
            Assert.True(result.Completed);
            // Sender carries the decrypted reply. A new user gets a positive Id and no games.
            var games = Assert.IsType<DroMyGames>(result.Sender);
            Assert.True(games.Ok);
            Assert.True(games.Id > 0);
            Assert.Empty(games.Games);

            // A WebApi built with only the base address has no encryption settings, so the
            // encrypted call fails with this message.
            var plain = await TestServer.Call(new WebApi(Globals.BaseAddress), api => api.PostDataEncrypted<DroMyGames>(UrlPokerSquares.Login, new DtoLogin()));
            Assert.Equal((false, (object)"Encryption not set!", UrlPokerSquares.Login), plain);
        }

        [Fact]
        public async Task AsyncCalls_ReturnTheReplyOrItsStatus()
        {
            var api = GameApi();
            // The async forms return the value or a bool instead of a tuple. A failed call leaves
            // its reason in ReasonPhrase.
            Assert.Equal("Ok!", await api.GetDataAsync<string>(UrlPokerSquares.CheckConnection));
            Assert.True(await api.ExecuteAsync(UrlPokerSquares.CheckConnection));
            Assert.False(await api.ExecuteAsync("Missing/Route"));
            Assert.Equal("Not Found", api.ReasonPhrase);

            var log = EventLogApi();
            var entry = new DtoEventLog { Source = "test", Name = "PostDataAsync" };
            // The non-generic PostDataAsync reports success as a bool, while the generic form
            // returns null for this route's reply.
            Assert.True(await log.PostDataAsync("Log", entry));
            Assert.Null(await log.PostDataAsync<object>("Log", entry));
            Assert.False(await log.PostDataAsync("Missing/Route", entry));

            var name = Unique("async");
            var created = await NewUser(name);
            // Logging in by email instead of by username must return the same account id that
            // NewUser gave.
            var login = await api.PostDataEncAsync<DroMyGames>(UrlPokerSquares.Login, new DtoLogin { Email = name + "@mail.example", Password = "secret1" });
            Assert.True(login.Ok);
            Assert.Equal(created.Id, login.Id);
            // The non-generic encrypted post returns true when the push token is accepted for the
            // logged-in id.
            Assert.True(await api.PostDataEncAsync(UrlPokerSquares.PushToken, new DtoPushToken { UserId = login.Id, PushToken = "token" }));
        }

        [Fact]
        public async Task WebEventLog_LogAsyncReturnsOk()
        {
            // LogAsync sends the source, name, message and extra text and returns the server's
            // reply text.
            Assert.Equal("Ok", await WebEventLog.LogAsync("test", "LogAsync", "message", "extra"));
        }

        [Fact]
        public async Task ServerFailures_ReachTheCallerAsOkFalseWithAMessage()
        {
            var name = Unique("fail");
            await NewUser(name);
            var api = GameApi();

            // A wrong password comes back as a normal reply with Ok false and a message, not as an
            // exception.
            var wrong = await api.PostDataEncAsync<DroMyGames>(UrlPokerSquares.Login, new DtoLogin { Username = name, Password = "wrong12" });
            Assert.False(wrong.Ok);
            Assert.False(string.IsNullOrEmpty(wrong.Message));

            // The upper-cased name must still clash with the existing account, so usernames are
            // compared without regard to case. The message names the rejected username.
            var taken = await NewUser(name.ToUpper());
            Assert.False(taken.Ok);
            Assert.Contains(name.ToUpper(), taken.Message);

            var opponent = await NewUser(Unique("opp"));
            var me = await api.PostDataEncAsync<DroMyGames>(UrlPokerSquares.Login, new DtoLogin { Username = name, Password = "secret1" });
            // The same client acts for both players, because each request names the acting user in
            // UserId.
            var invite = await api.PostDataEncAsync<DroMyGames>(UrlPokerSquares.InviteUser, new DtoInviteUser { InviterId = me.Id, InvitedId = opponent.Id, GameType = enumPokerSquaresGameType.Classic });
            // The new invitation is the first game listed, and its id serves as both the
            // invitation id and the game id below.
            var gameId = invite.Games[0].Id;
            await api.PostDataEncAsync<DroMyGames>(UrlPokerSquares.InvitationResponse, new DtoInvitationResponse { InvitationId = gameId, UserId = opponent.Id, Accept = true });

            // The invited player moves first, so the inviter is out of turn.
            var game = await api.PostDataEncAsync<DroPokerSquaresGame>(UrlPokerSquares.GetGame, new DtoGetGame { UserId = me.Id, GameId = gameId });
            Assert.Equal(Player.Opponent, game.PlayerTurn);
            // Each move plays the card the server reports as next. This move by the inviter is
            // refused because it is the opponent's turn.
            var outOfTurn = await api.PostDataEncAsync<DroPokerSquaresGame>(UrlPokerSquares.MakeMove,
                new DtoPokerSquaresMove { UserId = me.Id, GameId = gameId, PosX = 0, PosY = 0, CardCode = game.NextCard.Code });
            Assert.False(outOfTurn.Ok);
            Assert.False(string.IsNullOrEmpty(outOfTurn.Message));

            var first = await api.PostDataEncAsync<DroPokerSquaresGame>(UrlPokerSquares.MakeMove,
                new DtoPokerSquaresMove { UserId = opponent.Id, GameId = gameId, PosX = 2, PosY = 3, CardCode = game.NextCard.Code });
            Assert.True(first.Ok);
            // The reply to a move shows the mover's own table, with the placed card now at (2, 3).
            Assert.Equal(game.NextCard.Code, first.MyTable.GetAt(2, 3).Code);
            // The inviter's reply is not asserted; it is used only to get the next card to play.
            var mine = await api.PostDataEncAsync<DroPokerSquaresGame>(UrlPokerSquares.MakeMove,
                new DtoPokerSquaresMove { UserId = me.Id, GameId = gameId, PosX = 0, PosY = 0, CardCode = first.NextCard.Code });
            // The opponent goes back to the cell they already filled, which must be refused with a
            // message.
            var fullCell = await api.PostDataEncAsync<DroPokerSquaresGame>(UrlPokerSquares.MakeMove,
                new DtoPokerSquaresMove { UserId = opponent.Id, GameId = gameId, PosX = 2, PosY = 3, CardCode = mine.NextCard.Code });
            Assert.False(fullCell.Ok);
            Assert.False(string.IsNullOrEmpty(fullCell.Message));
        }
    }
}
